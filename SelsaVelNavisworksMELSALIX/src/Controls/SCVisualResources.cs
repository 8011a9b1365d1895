/*
 * Merges the assembly's Themes/SCTheme.xaml dictionary into the running WPF application's
 * resources once. It skips the add if a dictionary with the same source is already merged. With no
 * Application it returns without setting the flag, so a later call retries.
 */
using System;
using System.Windows;
namespace SelsaVel.Navisworks.MELSALIX.Controls
{
 internal static class SCVisualResources
 {
  private static bool loaded;
  internal static void EnsureLoaded()
  {
   if(loaded)return;
   var app=Application.Current;
   if(app==null)return;
   string assemblyName=typeof(SCVisualResources).Assembly.GetName().Name;
   var source=new Uri("/"+assemblyName+";component/Themes/SCTheme.xaml",UriKind.Relative);
   foreach(var dictionary in app.Resources.MergedDictionaries)
    if(dictionary.Source==source){loaded=true;return;}
   app.Resources.MergedDictionaries.Add(new ResourceDictionary{Source=source});
   loaded=true;
  }
 }
}
