// Stand-ins for outside libraries that no registry serves here: MahApps.Metro (MetroWindow),
// QuickConverter (EquationTokenizer), LightningChart (LightningChart) and the Windows API Code Pack
// (CommonOpenFileDialog). Each keeps only what this program calls.
using System;
using System.Collections.Generic;
using System.Windows;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}

namespace QuickConverter
{
    public static class EquationTokenizer
    {
        public static List<string> Namespaces { get; } = new List<string>();

        /// <summary>
        /// Makes the types of the namespace of the given type usable in converter expressions.
        /// </summary>
        public static void AddNamespace(Type type)
        {
            if (!Namespaces.Contains(type.Namespace))
            {
                Namespaces.Add(type.Namespace);
            }
        }
    }
}

namespace Arction.Wpf.ChartingMVVM
{
    public class LightningChart
    {
        public static string DeploymentKey { get; private set; }

        public static void SetDeploymentKey(string key)
        {
            DeploymentKey = key;
        }
    }
}

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public class CommonOpenFileDialog
    {
        public string Title { get; set; }

        public string DefaultExtension { get; set; }
    }
}
