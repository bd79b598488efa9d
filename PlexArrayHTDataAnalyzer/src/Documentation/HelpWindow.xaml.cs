/*
 * Help viewer whose XPS document is loaded once, in the static constructor, and shared by every
 * HelpWindow instance.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace PlexArrayHTDataAnalyzer.Documentation;

public partial class HelpWindow : Window
{
    private static FixedDocumentSequence HelpDocument;
    static HelpWindow()
    {
        using Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream($"PlexArrayHTDataAnalyzer.Documentation.Documentation.xps");
        // The resource is copied into memory so the package stays readable after the resource
        // stream is disposed.
        MemoryStream memory = new MemoryStream();
        s.CopyTo(memory);
        memory.Position = 0;
        
        System.IO.Packaging.Package p = System.IO.Packaging.Package.Open(memory);
        Uri packageUri = new Uri("pack://application:,,,/Documentation/Documentation.xps");
        // Registering the package under this pack URI lets XpsDocument resolve its parts. Because
        // the static constructor runs once, the URI is registered only once.
        System.IO.Packaging.PackageStore.AddPackage(packageUri, p);

        HelpDocument = new System.Windows.Xps.Packaging.XpsDocument(p,System.IO.Packaging.CompressionOption.Maximum,packageUri.OriginalString).GetFixedDocumentSequence();
        
    }
    public HelpWindow()
    {
        InitializeComponent();
        DockViewer.Document = HelpDocument;
    }
}
