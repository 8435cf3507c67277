/*
 * Runs a modal dialog for choosing recording format settings. The caller passes in the current
 * values. The window fills its combo boxes from StringTable entries and selects the items whose
 * Tag matches each value. On OK it writes the selected Tags back to the public Selected*
 * properties, which the caller reads once DialogResult is true. The language value only chooses
 * which captions are shown, while Tags stay the same, so matching works in either language. The
 * format choice decides which of the bitrate, bits-per-sample and VBR controls are usable, and the
 * VBR check box then decides between the fixed bitrate and the VBR range.
 */
using System.Windows;
using System.Windows.Input;
using App.Resources;

namespace 錄音程式2
{
    public partial class FormatWindow : Window
    {
        /// <summary>
        /// These are the results the caller reads after the dialog closes. The constructor below
        /// overwrites every one of them, and these initial values are the same StringTable entries
        /// that OkButton_Click falls back to when a combo box has no selection.
        /// </summary>
        public string SelectedFormat { get; private set; } = StringTable.GetString2();
        public string SelectedBitrate { get; private set; } = StringTable.GetString3();
        public string SelectedChannels { get; private set; } = StringTable.GetString4();
        public string SelectedSampleRate { get; private set; } = StringTable.GetString5();
        public string SelectedBitsPerSample { get; private set; } = StringTable.GetString6();
        public bool SelectedEnableVBR { get; private set; } = false;
        public string SelectedMinBitrate { get; private set; } = StringTable.GetString7();
        public string SelectedMaxBitrate { get; private set; } = StringTable.GetString8();
        public int SelectedVBRQuality { get; private set; } = 4;
        
        /// <summary>
        /// This value is compared with StringTable.GetString9 to pick between two caption sets. Any
        /// value that differs gets the second set, not only one particular other language.
        /// </summary>
        private string currentLanguage = StringTable.GetString9();

        public FormatWindow(string currentFormat, string currentBitrate, 
            string currentChannels, string currentSampleRate, string currentBitsPerSample, 
            string currentLanguage, bool currentEnableVBR, string currentMinBitrate, 
            string currentMaxBitrate, int currentVBRQuality)
        {
            // InitializeComponent has to run first so that the named controls exist before the
            // load steps below use them.
            InitializeComponent();
            
            this.SelectedFormat = currentFormat;
            this.SelectedBitrate = currentBitrate;
            this.SelectedChannels = currentChannels;
            this.SelectedSampleRate = currentSampleRate;
            this.SelectedBitsPerSample = currentBitsPerSample;
            this.currentLanguage = currentLanguage;
            this.SelectedEnableVBR = currentEnableVBR;
            this.SelectedMinBitrate = currentMinBitrate;
            this.SelectedMaxBitrate = currentMaxBitrate;
            this.SelectedVBRQuality = currentVBRQuality;
            
            // The order matters here. LoadFormatOptions reads currentLanguage, so it must come
            // after the assignments above, and LoadCurrentSettings can only select items once
            // LoadFormatOptions has created them.
            LoadFormatOptions();
            UpdateUI();
            LoadCurrentSettings();
            UpdatePCMAndVBRVisibility(); // 開啟視窗時執行一次，確保UI狀態正確
        }

        private void LoadFormatOptions()
        {
            // Each list is cleared first so that a repeated call does not add duplicate items. Tag
            // holds the value that is compared and returned, and Content is only what is
            // displayed.
            formatComboBox.Items.Clear();
            formatComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem 
            { 
                Content = StringTable.GetString2(), 
                Tag = StringTable.GetString2() 
            });
            formatComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem 
            { 
                Content = StringTable.GetString10(), 
                Tag = StringTable.GetString10() 
            });
            formatComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem 
            { 
                Content = StringTable.GetString11(), 
                Tag = StringTable.GetString11() 
            });
            // The fourth format shows GetString12 but stores GetString13 as its Tag.
            // UpdatePCMAndVBRVisibility tests for GetString13, so the rest of the code depends on
            // the Tag, not the caption.
            formatComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem 
            { 
                Content = StringTable.GetString12(), 
                Tag = StringTable.GetString13() 
            });

            // GetString5 is also the SelectedSampleRate default, so the default value selects the
            // third item here.
            sampleRateComboBox.Items.Clear();
            sampleRateComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = StringTable.GetString14(), Tag = StringTable.GetString14() });
            sampleRateComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = StringTable.GetString15(), Tag = StringTable.GetString15() });
            sampleRateComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = StringTable.GetString5(), Tag = StringTable.GetString5() });
            sampleRateComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = StringTable.GetString16(), Tag = StringTable.GetString16() });
            sampleRateComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = StringTable.GetString17(), Tag = StringTable.GetString17() });

            channelsComboBox.Items.Clear();
            // Both language branches give the channel items the same Tags, GetString4 and
            // GetString20. A saved channel value therefore selects the same item in either
            // language; only the captions differ.
            if (currentLanguage == StringTable.GetString9())
            {
                channelsComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = StringTable.GetString18(), Tag = StringTable.GetString4() });
                channelsComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = StringTable.GetString19(), Tag = StringTable.GetString20() });
            }
            else
            {
                channelsComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = StringTable.GetString21(), Tag = StringTable.GetString4() });
                channelsComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = StringTable.GetString22(), Tag = StringTable.GetString20() });
            }

            bitrateComboBox.Items.Clear();
            // GetString3, the default for SelectedBitrate, is the first item, so it is also what
            // the index 0 fallback in SelectCurrentItem picks.
            bitrateComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = StringTable.GetString3(), Tag = StringTable.GetString3() });
            bitrateComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = StringTable.GetString8(), Tag = StringTable.GetString8() });
            bitrateComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = StringTable.GetString23(), Tag = StringTable.GetString23() });
            bitrateComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = StringTable.GetString24(), Tag = StringTable.GetString24() });

            // The VBR range offers the same kbps values below and above, the defaults among them.
            minBitrateComboBox.Items.Clear();
            maxBitrateComboBox.Items.Clear();
            foreach (string kbps in new[] { StringTable.GetString7(), StringTable.GetString3(), StringTable.GetString8(), StringTable.GetString23(), StringTable.GetString24() })
            {
                minBitrateComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = kbps, Tag = kbps });
                maxBitrateComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = kbps, Tag = kbps });
            }

            bitsPerSampleComboBox.Items.Clear();
            // As with channels, both branches use the Tags GetString26, GetString6 and GetString29
            // in the same order, so only the shown text depends on the language.
            if (currentLanguage == StringTable.GetString9())
            {
                bitsPerSampleComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = StringTable.GetString25(), Tag = StringTable.GetString26() });
                bitsPerSampleComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = StringTable.GetString27(), Tag = StringTable.GetString6() });
                bitsPerSampleComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = StringTable.GetString28(), Tag = StringTable.GetString29() });
            }
            else
            {
                bitsPerSampleComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = StringTable.GetString30(), Tag = StringTable.GetString26() });
                bitsPerSampleComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = StringTable.GetString31(), Tag = StringTable.GetString6() });
                bitsPerSampleComboBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = StringTable.GetString32(), Tag = StringTable.GetString29() });
            }
        }

        /// <summary>
        /// Sets every caption from one of two fixed StringTable sets. It changes no selection,
        /// visibility or enabled state, so calling it again only relabels the window.
        /// </summary>
        private void UpdateUI()
        {
            if (currentLanguage == StringTable.GetString9())
            {
                titleLabel.Text = StringTable.GetString33();
                descriptionLabel.Text = StringTable.GetString34();
                formatLabel.Text = StringTable.GetString35();
                sampleRateLabel.Text = StringTable.GetString36();
                channelsLabel.Text = StringTable.GetString37();
                bitrateLabel.Text = StringTable.GetString38();
                bitsPerSampleLabel.Text = StringTable.GetString39();
                vbrCheckBox.Content = StringTable.GetString40();
                minBitrateLabel.Text = StringTable.GetString41();
                maxBitrateLabel.Text = StringTable.GetString42();
                vbrQualityLabel.Text = StringTable.GetString43();
                vbrHintLabel.Text = StringTable.GetString44();
                footerLabel.Text = StringTable.GetString45();
                okButton.Content = StringTable.GetString46();
                cancelButton.Content = StringTable.GetString47();
            }
            else
            {
                titleLabel.Text = StringTable.GetString48();
                descriptionLabel.Text = StringTable.GetString49();
                formatLabel.Text = StringTable.GetString50();
                sampleRateLabel.Text = StringTable.GetString51();
                channelsLabel.Text = StringTable.GetString52();
                bitrateLabel.Text = StringTable.GetString53();
                bitsPerSampleLabel.Text = StringTable.GetString54();
                vbrCheckBox.Content = StringTable.GetString55();
                minBitrateLabel.Text = StringTable.GetString56();
                maxBitrateLabel.Text = StringTable.GetString57();
                vbrQualityLabel.Text = StringTable.GetString58();
                vbrHintLabel.Text = StringTable.GetString59();
                footerLabel.Text = StringTable.GetString60();
                okButton.Content = StringTable.GetString61();
                cancelButton.Content = StringTable.GetString62();
            }
        }

        /// <summary>
        /// Each combo box is matched by Tag through SelectCurrentItem. A value that matches no Tag
        /// leaves the first item selected, and OK then returns that item's Tag, so an unrecognised
        /// incoming value is replaced by the first option.
        /// </summary>
        private void LoadCurrentSettings()
        {
            SelectCurrentItem(formatComboBox, SelectedFormat);
            SelectCurrentItem(sampleRateComboBox, SelectedSampleRate);
            SelectCurrentItem(channelsComboBox, SelectedChannels);
            SelectCurrentItem(bitrateComboBox, SelectedBitrate);
            SelectCurrentItem(bitsPerSampleComboBox, SelectedBitsPerSample);
            vbrCheckBox.IsChecked = SelectedEnableVBR;
            SelectCurrentItem(minBitrateComboBox, SelectedMinBitrate);
            SelectCurrentItem(maxBitrateComboBox, SelectedMaxBitrate);
            vbrQualitySlider.Value = SelectedVBRQuality;
        }

        /// <summary>
        /// Searches the items in list order, comparing Tags with case-sensitive ordinal string
        /// equality, and stops at the first match. For example, a currentTag equal to
        /// StringTable.GetString15 on the sample rate list selects the second item. With no match
        /// it selects index 0, and an empty list is left with no selection.
        /// </summary>
        private void SelectCurrentItem(System.Windows.Controls.ComboBox comboBox, string currentTag)
        {
            foreach (System.Windows.Controls.ComboBoxItem item in comboBox.Items)
            {
                if (item.Tag?.ToString() == currentTag)
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }
            if (comboBox.Items.Count > 0)
            {
                comboBox.SelectedIndex = 0;
            }
        }

        private void FormatComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // IsLoaded is false while the constructor runs, so selection changes made by
            // LoadCurrentSettings are ignored here. The constructor's own call to
            // UpdatePCMAndVBRVisibility sets the initial state instead.
            if (this.IsLoaded)
            {
                UpdatePCMAndVBRVisibility();
            }
        }
        
        // 更新PCM和VBR的UI顯示狀態
        private void UpdatePCMAndVBRVisibility()
        {
            // Does nothing when no format is selected, which leaves the earlier enabled and
            // visibility states in place. A missing Tag is treated as GetString2, which then goes
            // through the same comparisons.
            var selectedItem = formatComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem;
            if (selectedItem != null)
            {
                string format = selectedItem.Tag?.ToString() ?? StringTable.GetString2();
                
                // A tag of GetString10 or GetString11 takes the first branch, GetString13 takes
                // the second, and any other tag takes the last branch. For example, choosing the
                // fourth list item (Tag GetString13) collapses bitrateBorder, enables bitrate, and
                // disables bits per sample with opacity 0.4.
                if (format == StringTable.GetString10() || format == StringTable.GetString11())
                {
                    // 隱藏VBR面板
                    bitrateBorder.Visibility = Visibility.Collapsed;
                    
                    // PCM/WAV 不需要比特率和VBR設置
                    bitrateComboBox.IsEnabled = false;
                    bitrateLabel.Opacity = 0.4;
                    bitrateComboBox.Opacity = 0.4;
                    
                    // PCM/WAV 需要位元深度設置
                    bitsPerSampleComboBox.IsEnabled = true;
                    bitsPerSampleLabel.Opacity = 1.0;
                    bitsPerSampleComboBox.Opacity = 1.0;
                }
                else if (format == StringTable.GetString13())
                {
                    // 隱藏VBR面板
                    bitrateBorder.Visibility = Visibility.Collapsed;

                    // AAC 需要比特率設置
                    bitrateComboBox.IsEnabled = true;
                    bitrateLabel.Opacity = 1.0;
                    bitrateComboBox.Opacity = 1.0;
                    
                    // AAC 不需要位元深度設置
                    bitsPerSampleComboBox.IsEnabled = false;
                    bitsPerSampleLabel.Opacity = 0.4;
                    bitsPerSampleComboBox.Opacity = 0.4;
                }
                else
                {
                    // MP3 顯示VBR面板
                    bitrateBorder.Visibility = Visibility.Visible;
                    
                    // MP3 不需要位元深度設置
                    bitsPerSampleComboBox.IsEnabled = false;
                    bitsPerSampleLabel.Opacity = 0.4;
                    bitsPerSampleComboBox.Opacity = 0.4;
                    
                    // 根據VBR狀態決定比特率設置
                    UpdateVBRVisibility();
                }
            }
        }

        /// <summary>
        /// Sets both the fixed bitrate selector and the VBR panels from the check box alone,
        /// without looking at the format. Disabled VBR panels are dimmed to 0.5, while disabled
        /// single fields elsewhere use 0.4.
        /// </summary>
        private void UpdateVBRVisibility()
        {
            // IsChecked is a nullable bool, so an indeterminate (null) state counts as unchecked
            // here.
            if (vbrCheckBox.IsChecked == true)
            {
                // 啟用VBR時禁用固定比特率選擇器
                bitrateComboBox.IsEnabled = false;
                bitrateLabel.Opacity = 0.4;
                bitrateComboBox.Opacity = 0.4;
                
                // 啟用VBR區域設置
                vbrBitratePanel.IsEnabled = true;
                vbrBitratePanel.Opacity = 1.0;
                vbrQualityPanel.IsEnabled = true;
                vbrQualityPanel.Opacity = 1.0;
            }
            else
            {
                // 禁用VBR時啟用固定比特率選擇器
                bitrateComboBox.IsEnabled = true;
                bitrateLabel.Opacity = 1.0;
                bitrateComboBox.Opacity = 1.0;
                
                // 禁用VBR區域設置
                vbrBitratePanel.IsEnabled = false;
                vbrBitratePanel.Opacity = 0.5;
                vbrQualityPanel.IsEnabled = false;
                vbrQualityPanel.Opacity = 0.5;
            }
        }

        private void VBRCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Unlike the format handler, this one has no IsLoaded check before updating the
            // controls.
            UpdateVBRVisibility();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException unless the left mouse button is down, so
            // it is only called while the button is pressed.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Each value is the selected item's Tag rather than its caption, so the caller gets
            // the same values in either language. A missing selection falls back to the same
            // default as the property initializer. Values are also collected from controls that
            // are disabled for the current format.
            SelectedFormat = (formatComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? StringTable.GetString2();
            SelectedBitrate = (bitrateComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? StringTable.GetString3();
            SelectedChannels = (channelsComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? StringTable.GetString4();
            SelectedSampleRate = (sampleRateComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? StringTable.GetString5();
            SelectedBitsPerSample = (bitsPerSampleComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? StringTable.GetString6();
            // An indeterminate check box is stored as false.
            SelectedEnableVBR = vbrCheckBox.IsChecked ?? false;
            SelectedMinBitrate = (minBitrateComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? StringTable.GetString7();
            SelectedMaxBitrate = (maxBitrateComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? StringTable.GetString8();
            // The cast truncates the slider's double toward zero, so a Value of 4.7 is stored as
            // 4.
            SelectedVBRQuality = (int)vbrQualitySlider.Value;

            // DialogResult can only be set on a window opened with ShowDialog, and its value tells
            // the caller whether to read the Selected* properties. Those properties are all
            // updated before it is set.
            this.DialogResult = true;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel leaves the Selected* properties holding the values passed to the constructor.
            this.DialogResult = false;
            this.Close();
        }
    }
}
