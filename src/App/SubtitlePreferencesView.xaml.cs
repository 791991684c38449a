/*
 * Edits the subtitle provider settings held in AppConfig.Instance through a mode combo, a
 * name-format check box, a language combo filled from LanguageCatalog, and a display-mode combo.
 * LoadSettings copies the stored values into the controls and must run before the view reflects
 * config. While it runs, the loading flag stops the language and display-mode handlers from
 * writing back. Each mode change stores the value, then refreshes the check box state and a
 * preview label built from a fixed sample file name.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace App
{
    public sealed partial class SubtitlePreferencesView : UserControl
    {
        /// <summary>
        /// True only during LoadSettings, so selections made in code there are not saved back as
        /// user choices.
        /// </summary>
        private bool loading;

        public SubtitlePreferencesView()
        {
            InitializeComponent();

            foreach (var item in LanguageCatalog.All())
            {
                var comboBoxItem = new ComboBoxItem();
                comboBoxItem.Content = LanguageNames.DisplayName(item);
                // The EncodingKind is kept in Tag so that LoadSettings and the selection handler
                // can match items by value instead of by position.
                comboBoxItem.Tag = item;
                this.LanguageCombo.Items.Add(comboBoxItem);
            }
        }

        public void LoadSettings()
        {
            this.loading = true;
            // Enum values are used directly as indexes here, at 147 and in the selection handlers,
            // so each combo's items must follow the order of its enum's values.
            this.ModeCombo.SelectedIndex = (int) AppConfig.Instance.GetProviderFormat();
            this.ProviderFormatChanged();
            this.ProviderNameFormatChanged();

            var providerLanguage = AppConfig.Instance.GetProviderLanguage();
            // The language is matched by tag. If no item carries the stored value, the first item
            // is selected instead.
            this.LanguageCombo.SelectedIndex = -1;
            foreach (var item in this.LanguageCombo.Items)
            {
                var comboBoxItem = item as ComboBoxItem;
                if (comboBoxItem != null
                    && comboBoxItem.Tag is EncodingKind
                    && (EncodingKind) comboBoxItem.Tag == providerLanguage)
                {
                    this.LanguageCombo.SelectedItem = comboBoxItem;
                    break;
                }
            }

            if (this.LanguageCombo.SelectedIndex < 0)
                this.LanguageCombo.SelectedIndex = 0;

            this.FormatCombo.SelectedIndex = (int) AppConfig.Instance.GetProviderTranslate();
            this.loading = false;
        }

        private void ProviderFormatChanged()
        {
            // Any mode other than the first item enables the check box and shows the stored
            // preference. The first item unchecks and disables it and explains why in a tooltip.
            var selected = this.ModeCombo.SelectedIndex > 0;
            this.OptionCheck.IsEnabled = selected;

            if (selected)
            {
                this.OptionCheck.IsChecked = AppConfig.Instance.GetProviderNameFormat();
                this.OptionCheck.ToolTip = null;
            }
            else
            {
                this.OptionCheck.IsChecked = false;
                this.OptionCheck.ToolTip = AppStrings.ProviderNameFormatDisabledTooltip();
            }
        }

        private void ProviderNameFormatChanged()
        {
            var format = string.Empty;
            // The preview uses the first configured language, or "en" when none is configured.
            var selectedLanguage = "en";

            var languages = AppConfig.Instance.GetLanguages();
            if (languages != null && languages.Length > 0)
                selectedLanguage = languages[0];

            // Text shows the code itself and Language shows its English name, so "en" becomes
            // "English". An unknown code falls back to the code, and any other mode leaves the
            // suffix out.
            switch (AppConfig.Instance.GetProviderFormat())
            {
                case LanguageSource.Text:
                    format = selectedLanguage;
                    break;
                case LanguageSource.Language:
                    try
                    {
                        format = new CultureInfo(selectedLanguage).EnglishName;
                    }
                    catch (CultureNotFoundException)
                    {
                        format = selectedLanguage;
                    }
                    break;
            }

            // Only the last extension of the sample name is removed; the format suffix and a fresh
            // ".txt" are then appended.
            var filename = Path.GetFileNameWithoutExtension(@"StarWarsEpisodeIIVAttackOfTheClones(18_5).es.SOFTSUBS.eng.SOFTSUBS.txt");
            if (!string.IsNullOrEmpty(format))
                filename += @"." + format;
            filename += @".txt";
            this.InfoLabel.Content = string.Format(@"filextension.{0}{1}", @"StarWarsEpisodeIIVAttackOfTheClones(18_5).es.SOFTSUBS.eng.SOFTSUBS.txt", filename);
        }

        // sender == ComboBox
        private void ProviderFormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedValue = (LanguageSource)( (ComboBox)sender ).SelectedIndex;
            // Only values that IsValidLanguageSource accepts are stored, but the check box and
            // preview are refreshed either way.
            if (LanguageSourceExtensions.IsValidLanguageSource(selectedValue))
                AppConfig.Instance.SetProviderFormat(selectedValue);

            this.ProviderFormatChanged();
            this.ProviderNameFormatChanged();
        }

        // sender == CheckBox
        private void ProviderNameFormatCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            var isChecked = ( (CheckBox) sender ).IsChecked ?? false;
            // Unchecking while the mode is None is not saved, so the stored preference is kept
            // when the box is cleared in that mode.
            if (!isChecked && AppConfig.Instance.GetProviderFormat() == LanguageSource.None)
                return;

            AppConfig.Instance.SetProviderNameFormat(isChecked);
        }

        private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.loading)
                return;

            var comboBox = sender as ComboBox;
            if (comboBox.SelectedItem != null)
            {
                var comboBoxItem = comboBox.SelectedItem as ComboBoxItem;
                if (comboBoxItem != null && comboBoxItem.Tag is EncodingKind)
                {
                    AppConfig.Instance.SetProviderLanguage((EncodingKind) comboBoxItem.Tag);
                    return;
                }
            }

            // No selection, or an item without an EncodingKind tag, stores EncodingKind.None.
            AppConfig.Instance.SetProviderLanguage(EncodingKind.None);
        }

        private void FormatCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.loading)
                return;

            var comboBox = sender as ComboBox;
            // Index -1, meaning no selection, is ignored and the stored display mode is left
            // unchanged.
            if (comboBox.SelectedIndex >= 0)
                AppConfig.Instance.SetProviderTranslate((DisplayMode) comboBox.SelectedIndex);
        }
    }
}
