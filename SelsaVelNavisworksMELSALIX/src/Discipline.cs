namespace SelsaVel.Navisworks.MELSALIX
{
    /// <summary>
    /// Disciplina técnica.
    /// Posibles: Equipos, Tuberias, Instrumentos, Estructuras, Civil.
    /// </summary>
    internal enum Discipline
    {
        /// <summary>
        /// Members are 0–4 in declaration order, so reordering changes any stored integer value.
        /// </summary>
        Equipos,
        Tuberias,
        Instrumentos,
        Estructuras,
        Civil
    }
}
