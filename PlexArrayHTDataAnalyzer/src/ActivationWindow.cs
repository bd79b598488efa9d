/*
 * Activation gate called from the main window constructor. CheckOrAsk validates an ActivationCode
 * file beside the executable with Activation.Check. If that check fails, it shows this dialog
 * modally. The dialog displays the embedded licence text, the build version and the machine string
 * from GetUniqueMd5String. It saves a code only when the terms box is ticked and the code passes
 * the same check.
 */
using Microsoft.VisualBasic;
using WeltaDor.Registry;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace PlexArrayHTDataAnalyzer;
public partial class ActivationWindow : Window
{
	public static void CheckOrAsk()
	{
		if (!CheckActivationCodeFile())
		{
			new ActivationWindow().ShowDialog();
		}
		// Re-reads the file rather than relying on the dialog, so closing the dialog without
		// activating ends the application.
		if (!CheckActivationCodeFile())
		{
			Application.Current.Shutdown();
		}
	}

	private static bool CheckActivationCodeFile()
	{
		string directory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
		if(File.Exists(directory + "\\ActivationCode"))
		{
			return Activation.Check(File.ReadAllText(directory + "\\ActivationCode"));
		}
		return false;
	}

	private ActivationWindow()
	{	
		
		InitializeComponent();
        
		try
		{
			var assembly = System.Reflection.Assembly.GetAssembly(typeof(App));
			using (Stream stream = assembly.GetManifestResourceStream(@"PlexArrayHTDataAnalyzer.Tools.LICENSE.txt"))
			{
				using (StreamReader reader = new(stream))
				{
					TermsText.Text = reader.ReadToEnd();
				}
			}
		}
		catch { 
			// Any failure reading the embedded resource, including a missing one, shows this text
			// instead of stopping the dialog.
			TermsText.Text = "License File Not Found, Illegal copy."; 
		}
        DateTime dt = new DateTime(BuildTime.CompileTime, DateTimeKind.Utc);
		VersionInfo.Text = $"Version {dt.Year}{dt.Month}{dt.Day}";

		string UniqueMd5 = WeltaDor.Registry.Activation.GetUniqueMd5String();
		// The button shows the machine string, and clicking it copies that string to the
		// clipboard.
		hashCodeButton.Content = UniqueMd5;

		hashCodeButton.Click += (s, e) =>
		{
			System.Windows.Clipboard.SetText(UniqueMd5);
            MessageBox.Show("Activation Code Copied To Clipboard");
        };
        ActivateButton.Click += ActivateButtonClick;

	}

    private void ActivateButtonClick(object s, RoutedEventArgs e)
	{
		// The terms must be accepted before the code is checked at all.
		if(TermsAndConditions?.IsChecked != true)
		{
			MessageBox.Show("Please Agree with terms and conditions to continue");
			return;
		}

		if(WeltaDor.Registry.Activation.Check(ActivationCodeBox.Text))
		{
			string directory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
			// The code is saved exactly as entered, so the second check in CheckOrAsk validates
			// the same text again.
			File.WriteAllText(directory + "\\ActivationCode", ActivationCodeBox.Text);
            Close();
            
		}
		else
		{
			MessageBox.Show("Activation Code Invalid");
		}
	}
}
