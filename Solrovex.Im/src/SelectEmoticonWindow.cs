using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Win32;
using Solrovex.Controls;
using Solrovex.Kernel;
using Solrovex.StarkDocuments;

namespace Solrovex.Im
{
	/// <summary>
	/// Lets the user pick an emoticon to put in a letter, and add custom emoticons from image files.
	/// </summary>
	public partial class SelectEmoticonWindow : ViewWindow
	{
		private EmoticonManagerConfiguration Configuration;
		private bool MayShowSensualEmoticons;
		private Action<string[]> UpdateWithCustomEmoticons;

		/// <param name="updateWithCustomEmoticons">Copies the image files given to the custom emoticons and updates the configuration with them.</param>
		public SelectEmoticonWindow(EmoticonManagerConfiguration configuration, bool mayShowSensualEmoticons, Action<string[]> updateWithCustomEmoticons)
		{
			ValidationUtils.ObjectHasContent(configuration, "configuration");
			ValidationUtils.ObjectHasContent(updateWithCustomEmoticons, "updateWithCustomEmoticons");

			this.Configuration = configuration;
			this.MayShowSensualEmoticons = mayShowSensualEmoticons;
			this.UpdateWithCustomEmoticons = updateWithCustomEmoticons;

			this.InitializeComponent();
			this.LoadUi();
		}

		/// <summary>
		/// The emoticons shown: those of the sensual category only when they may be shown.
		/// </summary>
		public List<EmoticonSymbolDescriptor> SymbolDescriptors
		{
			get
			{
				List<EmoticonSymbolDescriptor> symbolDescriptors = new List<EmoticonSymbolDescriptor>();
				foreach (EmoticonSymbolDescriptor symbolDescriptor in this.Configuration.SymbolDescriptors)
				{
					if (this.MayShowSensualEmoticons || !TextUtils.Equals(symbolDescriptor.DisplayCategory, this.Configuration.SensualDisplayCategory))
					{
						symbolDescriptors.Add(symbolDescriptor);
					}
				}
				return symbolDescriptors;
			}
		}

		public string SelectedSymbol { get; protected set; }

		private void AddCustomEmoticonsButton_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Title = "Add Custom Emoticons";
			dialog.Filter = FileExtensions.ImageFilter;
			dialog.Multiselect = true;
			if (!ControlsUtils.ShowDialog(dialog))
			{
				return;
			}

			this.UpdateWithCustomEmoticons(dialog.FileNames);
			this.OnPropertyChanged("SymbolDescriptors");
		}

		private void OkayButton_Click(object sender, RoutedEventArgs e)
		{
			EmoticonSymbolDescriptor symbolDescriptor = this.EmoticonsListBox.SelectedItem as EmoticonSymbolDescriptor;
			if (symbolDescriptor == null)
			{
				return;
			}

			this.SelectedSymbol = symbolDescriptor.Symbol;
			this.DialogResult = true;
		}
	}
}
