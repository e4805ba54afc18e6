using System.Windows;

// The default styles of RegisterTextBox and UnitTextBox are in Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
