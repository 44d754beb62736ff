/*
 * Shows a topmost picker window of named icons and writes the clicked choice back into the shared
 * element editor view model. The constructor decides from the requested names whether the picker
 * offers component types or SKeys, and loads the matching icon dictionary as the list source.
 * Typing in the search box rebinds the list to a filtered copy of that dictionary. A selection is
 * first matched against the component types and then against the current component type's possible
 * SKeys, and the window closes on a match.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using static SOLRONIX.ElementEditorFolder.ConfigurationManager;

namespace SOLRONIX.ElementEditorFolder
{
    /// <summary>
    /// Interaktionslogik für ChooseWindow.xaml
    /// </summary>
    public partial class ChooseWindow : Window
    {

        public string[] ResourceNames { get; }
        /// <summary>
        /// Holds the full icon set; search results are new dictionaries built from it, so clearing
        /// the search can always restore every entry.
        /// </summary>
        public Dictionary<string, CroppedBitmap> ImageDictionary { get; private set; }
        private string SelectedKey { get; set; }
        private ElementEditorViewModel _elementEditorViewModel { get; }
        public ChooseWindow(string[] resourceNames, ElementEditorViewModel elementEditorViewModel)
        {
            ResourceNames = resourceNames;
            // Wenn die meisten angeforderten Ressourcen ComponentType-Namen entsprechen, handelt es 
            // sich um einen ComponentType-Chooser → Type-Icons laden.
            // Andernfalls ist es ein SKey-Chooser.
            bool isComponentTypeMode = IsComponentTypeMode(resourceNames);
            // Icons are loaded before InitializeComponent, and the dictionary is bound to the list
            // once the list exists.
            if (isComponentTypeMode)
                ImageDictionary = SOLRONIX.ElementEditorFolder.SpriteSheetManager.LoadComponentTypeIcons();
            else
                ImageDictionary = SOLRONIX.ElementEditorFolder.SpriteSheetManager.LoadSKeyIcons(resourceNames);
            Topmost = true;
            InitializeComponent();
            _elementEditorViewModel = elementEditorViewModel;
            // The list items are KeyValuePair<string, CroppedBitmap> entries, which
            // OnSelectionChanged casts back to read the key.
            ListBoxImages.ItemsSource = ImageDictionary;
        }

        /// <summary>
        /// Prüft, ob die angeforderten Ressourcen überwiegend ComponentType-Namen entsprechen.
        /// </summary>
        private bool IsComponentTypeMode(string[] resourceNames)
        {
            // Names are compared exactly, with case, against the configured component type names.
            var componentTypeNames = ConfigurationManager.ComponentTypes.Select(ct => ct.Name).ToHashSet();
            int matchCount = resourceNames.Count(name => componentTypeNames.Contains(name));
            // Requires a strict majority under integer division: with 5 names, 5 / 2 = 2, so 3
            // must match; an empty array gives 0 > 0, which is false, so SKey mode is used.
            return matchCount > resourceNames.Length / 2;
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs selectionChangedEventArgs)
        {
            if (selectionChangedEventArgs.AddedItems.Count == 0) return; // Auswahl nur aufgehoben (z. B. durch die Suche)
            KeyValuePair<string, CroppedBitmap> selectedOption = (KeyValuePair<string, CroppedBitmap>)selectionChangedEventArgs.AddedItems[0];
            SelectedKey = selectedOption.Key;
            selectionChangedEventArgs.AddedItems.Clear();
            // Component types are checked first; setting ComponentType on the view model also
            // resets its SKey and attributes.
            ComponentType ct = ConfigurationManager.ComponentTypes.FirstOrDefault(type => type.Name == SelectedKey);
            if (ct != null)
            {
                _elementEditorViewModel.ComponentType = ct;
                this.Close();
            }
            // The SKey lookup runs against whatever component type the view model holds at this
            // point.
            SKey sk = _elementEditorViewModel.ComponentType.PossibleSKeys.FirstOrDefault(type => type.Name == SelectedKey);
            if (sk != null)
            {
                _elementEditorViewModel.SKey = sk;
                this.Close();
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox? searchTextBox = (TextBox)sender;
            string searchText = searchTextBox.Text;
            // Case-insensitive substring match; an empty search text matches every key, so
            // clearing the box shows the full list again.
            Dictionary<string, CroppedBitmap> filteredImages =
            ImageDictionary.Where(kvp => kvp.Key.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0)
                           .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            ListBoxImages.ItemsSource = filteredImages;
        }
    }
}
