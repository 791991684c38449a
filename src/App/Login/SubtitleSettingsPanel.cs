/*
 * Edits subtitle provider settings held by AppConfig.Instance: a source format, a name-format
 * override flag, a language and a translate option. The constructor fills the language combo from
 * LanguageCatalog. LoadSettings then pushes stored values into every control with isLoading set,
 * so the language and option handlers do not write them back. Changing the source format refreshes
 * the override checkbox and a summary label showing a sample file name built from the first
 * configured language code and the chosen format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
namespace App.Login
{
public sealed class SubtitleSettingsPanel : UserControl, System.Windows.Markup.IComponentConnector
{
    /// <summary>
    /// True only while LoadSettings runs; the language and option handlers return early while it is
    /// set.
    /// </summary>
    private bool isLoading;
    internal System.Windows.Controls.ComboBox sourceComboBox;
    internal System.Windows.Controls.Label summaryLabel;
    internal System.Windows.Controls.CheckBox overrideCheckBox;
    internal System.Windows.Controls.ComboBox cultureComboBox;
    internal System.Windows.Controls.ComboBox optionComboBox;
    private bool contentLoaded;
    public SubtitleSettingsPanel()
    {
        InitializeComponent();
        // Each item's Tag holds its kind, which LoadSettings matches against and
        // OnCultureSelectionChanged stores.
        foreach (EncodingKind kind in LanguageCatalog.All())
        {
            var item = new ComboBoxItem();
            item.Content = LanguageNames.DisplayName(kind);
            item.Tag = kind;
            cultureComboBox.Items.Add(item);
        }
    }

    public void LoadSettings()
    {
        isLoading = true;
        // The stored enum value is used directly as the index, so the item order in the markup
        // must match the enum.
        sourceComboBox.SelectedIndex = (int)AppConfig.Instance.GetProviderFormat();
        UpdateOverrideState();
        UpdateSummary();
        var selectedKind = AppConfig.Instance.GetProviderLanguage();
        // Cleared first so that, if no item carries the stored kind, the check below still sees -1
        // and falls back to the first item. That fallback is not saved because isLoading is set.
        cultureComboBox.SelectedIndex = -1;
        foreach (var entry in cultureComboBox.Items)
        {
            if (entry is ComboBoxItem item && (item.Tag is EncodingKind kind && kind == selectedKind))
            {
                cultureComboBox.SelectedItem = item;
                break;
            }
        }

        if (cultureComboBox.SelectedIndex < 0)
        {
            cultureComboBox.SelectedIndex = 0;
        }

        optionComboBox.SelectedIndex = (int)AppConfig.Instance.GetProviderTranslate();
        isLoading = false;
    }

    /// <summary>
    /// Index 0 disables and unchecks the override and shows a tooltip; any later index enables it
    /// with the stored value. When IsChecked changes, Checked or Unchecked fires, so
    /// OnOverrideChanged runs here and may store the value.
    /// </summary>
    private void UpdateOverrideState()
    {
        if (sourceComboBox.SelectedIndex > 0)
        {
            overrideCheckBox.IsEnabled = true;
            overrideCheckBox.IsChecked = AppConfig.Instance.GetProviderNameFormat();
            overrideCheckBox.ToolTip = null;
        }
        else
        {
            overrideCheckBox.IsEnabled = false;
            overrideCheckBox.IsChecked = false;
            overrideCheckBox.ToolTip = AppStrings.ProviderNameFormatDisabledTooltip();
        }
    }

    private void UpdateSummary()
    {
        // Builds the sample file name. With format Text and first code de, the suffix is de; with
        // Language it is the culture's English name, German. An unknown culture falls back to the
        // code, and any other format leaves the suffix empty, so the separator is left out too.
        // Without configured codes a default code is used.
        var suffix = string.Empty;
        string fileName;
        var code = StringResolver.Resolve(1282399588);
        var codes = AppConfig.Instance.GetLanguages();
        if (codes != null && codes.Length > 0)
        {
            code = codes[0];
        }

        switch (AppConfig.Instance.GetProviderFormat())
        {
            case LanguageSource.Text:
                suffix = code;
                break;
            case LanguageSource.Language:
                try
                {
                    suffix = new CultureInfo(code).EnglishName;
                }
                catch (CultureNotFoundException)
                {
                    suffix = code;
                }

                break;
        }

        fileName = Path.GetFileNameWithoutExtension(StringResolver.Resolve(1282392481));
        if (!String.IsNullOrEmpty(suffix))
        {
            fileName += StringResolver.Resolve(1282392465) + suffix;
        }

        fileName += StringResolver.Resolve(1282398696);
        summaryLabel.Content = String.Format(StringResolver.Resolve(1282392457), StringResolver.Resolve(1282392481), fileName);
    }

    private void OnOverrideChanged(object sender, RoutedEventArgs e)
    {
        var isChecked = (sender as CheckBox).IsChecked;
        // A null IsChecked counts as false. True is always stored, but false is stored only when
        // the format is not None.
        var value = isChecked.HasValue ? isChecked.GetValueOrDefault() : false;
        if (value || AppConfig.Instance.GetProviderFormat() != LanguageSource.None)
        {
            AppConfig.Instance.SetProviderNameFormat(value);
        }
    }

    private void OnCultureSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isLoading)
        {
            return;
        }

        // A selection without a kind Tag, or no selection at all, stores EncodingKind.None.
        var comboBox = sender as ComboBox;
        if (comboBox.SelectedItem != null)
        {
            if (comboBox.SelectedItem is ComboBoxItem item && item.Tag is EncodingKind kind)
            {
                AppConfig.Instance.SetProviderLanguage(kind);
                return;
            }
        }

        AppConfig.Instance.SetProviderLanguage(EncodingKind.None);
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public void InitializeComponent()
    {
        if (contentLoaded)
        {
            return;
        }

        contentLoaded = true;
        var resourceLocator = new Uri(StringResolver.Resolve(1282392432), UriKind.Relative);
        global::System.Windows.Application.LoadComponent(this, resourceLocator);
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
    {
        // Connection IDs match elements in the markup; the source and option handlers are inline
        // lambdas.
        switch (connectionId)
        {
            case 1:
                this.sourceComboBox = (global::System.Windows.Controls.ComboBox)target;
                // This handler has no isLoading guard, so LoadSettings setting the index also
                // writes it back. Only values accepted by IsValidLanguageSource are stored, but the UI
                // refresh always runs.
                this.sourceComboBox.SelectionChanged += (object sender, SelectionChangedEventArgs e) =>
                {
                    // A cleared selection gives -1, which is cast like any other index and left to
                    // the validity check.
                    var index = (sender as ComboBox).SelectedIndex;
                    if (LanguageSourceExtensions.IsValidLanguageSource((LanguageSource)index))
                    {
                        AppConfig.Instance.SetProviderFormat((LanguageSource)index);
                    }

                    UpdateOverrideState();
                    UpdateSummary();
                };
                return;
            case 2:
                this.summaryLabel = (global::System.Windows.Controls.Label)target;
                return;
            case 3:
                this.overrideCheckBox = (global::System.Windows.Controls.CheckBox)target;
                this.overrideCheckBox.Checked += OnOverrideChanged;
                this.overrideCheckBox.Unchecked += OnOverrideChanged;
                return;
            case 4:
                this.cultureComboBox = (global::System.Windows.Controls.ComboBox)target;
                this.cultureComboBox.SelectionChanged += OnCultureSelectionChanged;
                return;
            case 5:
                this.optionComboBox = (global::System.Windows.Controls.ComboBox)target;
                // Stores the index as a DisplayMode; the -1 from a cleared selection stores
                // nothing.
                this.optionComboBox.SelectionChanged += (object sender, SelectionChangedEventArgs e) =>
                {
                    if (isLoading)
                    {
                        return;
                    }

                    var comboBox = sender as ComboBox;
                    if (comboBox.SelectedIndex >= 0)
                    {
                        AppConfig.Instance.SetProviderTranslate((DisplayMode)comboBox.SelectedIndex);
                    }
                };
                return;
            default:
                this.contentLoaded = true;
                return;
        }
    }
}
}
