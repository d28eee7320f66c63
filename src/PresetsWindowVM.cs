/*
 * Backs a presets window that either saves or recalls device presets, depending on the PresetsMode
 * passed in. The constructor builds the slot list from the device's preset count and wires
 * commands that send SAVE, LOAD or DEFAULTS, or move settings through a .cpf file. A preset file
 * holds the ASCII model name ended by a carriage return, then raw command bytes. Loading checks
 * the model name, then sends each CR-terminated line. Settings is set only in Save mode, so file
 * saving relies on a Save-mode instance.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;


namespace Garlelio
{
    /// <summary>
    /// Preset commands View Model
    /// </summary>
    public class PresetsWindowVM: ViewModelBase
    {
        // Enums

        public enum PresetsMode
        {
            /// <summary>
            /// Save shows the save tab and keeps the caller's settings for writing to a file; Load
            /// shows only the load tab and keeps no settings.
            /// </summary>
            Save,
            Load,
        }

        // Data

        ObservableCollection<PresetNamesV> presetNames = new ObservableCollection<PresetNamesV>();
        /// <summary>
        /// Placeholder with an empty name; the constructor replaces it with the "Default" slot when
        /// the device reports at least one preset, otherwise SAVE and LOAD would send an empty slot
        /// name.
        /// </summary>
        PresetNamesV selectedItem = new PresetNamesV();
        /// <summary>
        /// Both tabs stay hidden until the constructor makes one visible according to the mode.
        /// </summary>
        Visibility SavePresetsVisible = Visibility.Hidden;
        Visibility LoadPresetsVisible = Visibility.Hidden;
        
        
        /// <summary>
        /// Device whose model name is written into the file header and checked against a loaded
        /// header.
        /// </summary>
        DeviceInformation Info;
        /// <summary>
        /// Raw bytes of each setting command, written one after another after the header with no
        /// separator added, so each array must carry its own CR for the load path to split it into
        /// lines again.
        /// </summary>
        List<byte[]> Settings;


        // Properties

        /// <summary>
        /// Preset names list.
        /// </summary>
        public ObservableCollection<PresetNamesV> PresetNames
        {
            get => presetNames;
            set
            {
                // Replacing the whole collection needs this notification; items added to it are
                // reported by the collection itself.
                presetNames = value;
                RaisePropertyChanged("PresetNames");
            }
        }

        /// <summary>
        /// Preset name selection.
        /// </summary>
        public PresetNamesV SelectedItem
        {
            get => selectedItem;
            set
            {
                selectedItem = value;
                RaisePropertyChanged("SelectedItem");
            }
        }

        /// <summary>
        /// All five commands are created in the constructor and have no can-execute check.
        /// </summary>
        public DelegateCommand DeviceSaveCommand { get; set; }
        public DelegateCommand DeviceDefaultsCommand { get; set; }
        public DelegateCommand DeviceRecallCommand { get; set; }
        public DelegateCommand FileSaveCommand { get; set; }
        public DelegateCommand FileLoadCommand { get; set; }


        /// <summary>
        /// Visibility of Save Presets tab.
        /// </summary>
        public Visibility IsSavePresetsVisible { get => SavePresetsVisible;
            set
            {
                SavePresetsVisible = value;
                RaisePropertyChanged("IsSavePresetsVisible");
            }
        }

        /// <summary>
        /// Visibility of Load Presets tab.
        /// </summary>
        public Visibility IsLoadPresetsVisible
        {
            get => LoadPresetsVisible;
            set
            {
                LoadPresetsVisible = value;
                RaisePropertyChanged("IsLoadPresetsVisible");
            }
        }


        // Public methods

        public PresetsWindowVM(PresetsMode Mode, DeviceInformation DeviceInfo, List<byte[]> DeviceSettings)
        {
            if (Mode == PresetsMode.Save)
            {
                IsSavePresetsVisible = Visibility.Visible;
                IsLoadPresetsVisible = Visibility.Hidden;
                Settings = DeviceSettings;
            }
            else
            {
                IsSavePresetsVisible = Visibility.Hidden;
                IsLoadPresetsVisible = Visibility.Visible;
            }

            Info = DeviceInfo;

            // Initialise preset names list

            for (uint i = 0; i < DeviceInfo.Presets; i++)
            {
                // Slot 0 is shown as "Default" and selected; the rest are named by their index, so
                // Presets = 4 gives Default, 1, 2, 3. With Presets = 0 the list stays empty.
                if (i == 0)
                {
                    // Add "Default" preset

                    PresetNames.Add(new PresetNamesV
                    {
                        Name = "Default"
                    });

                    // Select "Default"

                    SelectedItem = PresetNames[0];
                }
                else
                {
                    PresetNames.Add(new PresetNamesV
                    {
                        Name = i.ToString()
                    });
                }
            }

            DeviceSaveCommand = new DelegateCommand(DoDeviceSave);
            DeviceDefaultsCommand = new DelegateCommand(DoDeviceDefaults);
            DeviceRecallCommand = new DelegateCommand(DoDeviceRecall);
            FileSaveCommand = new DelegateCommand(DoFileSave);
            FileLoadCommand = new DelegateCommand(DoFileLoad);
        }


        // Private methods

        private void DoDeviceSave(object obj)
        {
            DeviceCommand cmd = new DeviceCommand { Command = "SAVE" };

            // Maps "Default" back to slot 0 and sends any other name as-is, which equals its
            // index; saving slot 2 sends SAVE with data "2".
            if (SelectedItem.Name == "Default")
                cmd.Data.Add("0");
            else
                cmd.Data.Add(SelectedItem.Name);

            Device.Send(cmd);
        }

        private void DoDeviceDefaults(object obj)
        {
            // Carries no data, so it does not depend on the selected slot.
            Device.Send(new DeviceCommand { Command = "DEFAULTS" });
        }

        private void DoDeviceRecall(object obj)
        {
            DeviceCommand cmd = new DeviceCommand { Command = "LOAD" };

            // Same slot mapping as DoDeviceSave, so recall and save address the same slot numbers.
            if (SelectedItem.Name == "Default")
                cmd.Data.Add("0");
            else
                cmd.Data.Add(SelectedItem.Name);

            Device.Send(cmd);
        }

        private void DoFileSave(object obj)
        {
            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.DefaultExt = "cpf";
            // Falls back to the root of drive C when the remembered directory no longer exists.
            dlg.InitialDirectory = Directory.Exists(AppParameters.Instance.PresetFilesDirectory) ? AppParameters.Instance.PresetFilesDirectory : "C:\\";

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (dlg.CheckPathExists)
                {
                    string FullPath = dlg.FileName;
                    string Directory = Path.GetDirectoryName(FullPath);
                    // Remembered before the file is written, so the directory is kept even if
                    // writing fails.
                    AppParameters.Instance.PresetFilesDirectory = Directory;           // Store for next time

                    try
                    {
                        // File.Create overwrites an existing file of that name.
                        using (var file = File.Create(FullPath))
                        {
                            // Write model name

                            string modelname = string.Format("{0}\r", Info.ModelName);
                            // Encoding.ASCII turns characters outside ASCII into '?', so such a
                            // model name would not match the device on load.
                            byte[] aLine = Encoding.ASCII.GetBytes(modelname);
                            file.Write(aLine, 0, aLine.Length);

                            // Write command lines

                            foreach (var command in Settings)
                            {
                                // Each command's bytes are written exactly as stored.
                                file.Write(command, 0, command.Length);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(string.Format("Error saving presets file\r\n\n {0}", ex.Message), "Application Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void DoFileLoad(object obj)
        {
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.DefaultExt = "cpf";
            dlg.Filter = "Preset file (*.cpf)|*.cpf|All files (*.*)|*.*";
            dlg.InitialDirectory = Directory.Exists(AppParameters.Instance.PresetFilesDirectory) ? AppParameters.Instance.PresetFilesDirectory : "C:\\";

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (dlg.CheckFileExists)
                {
                    string FullPath = dlg.FileName;
                    string Directory = Path.GetDirectoryName(FullPath);
                    AppParameters.Instance.PresetFilesDirectory = Directory;                // Store for next time

                    try
                    {
                        using (var file = File.OpenRead(FullPath))
                        {
                            // Read model name

                            bool foundCR = false;
                            int inputByte;
                            StringBuilder sbCharacters = new StringBuilder();
                            string modelname = string.Empty;

                            // Reads the header one byte at a time up to the first CR. If the file
                            // ends, or 100 characters build up without a CR, the loop breaks with
                            // foundCR still false and the file is rejected below.
                            do
                            {
                                inputByte = file.ReadByte();
                                if (inputByte < 0 || sbCharacters.Length >= 100)                                    // Just in case
                                    break;

                                if (inputByte == '\r')
                                {
                                    // Got model name

                                    modelname = sbCharacters.ToString();
                                    // The loop ends here because this byte was a CR, leaving the
                                    // stream at the first command byte.
                                    foundCR = true;
                                }
                                else
                                {
                                    // Add received character to buffer

                                    sbCharacters.Append(Encoding.ASCII.GetString(new[] { (byte)inputByte }));
                                }

                            } while (inputByte != '\r');

                            // Exact, case-sensitive match against the open device's model name; a
                            // file from another model is never sent.
                            if (foundCR && modelname == Info.ModelName)
                            {
                                // Read command lines

                                StringBuilder sbLine = new StringBuilder();

                                // Every byte, CR included, goes into the line, and a line is sent
                                // only when its CR arrives. For bytes "A 1\rB 2" only "A 1\r" is
                                // sent; the trailing "B 2" is dropped at end of file.
                                do
                                {
                                    inputByte = file.ReadByte();
                                    if (inputByte >= 0)
                                    {
                                        // Add received character to buffer

                                        sbLine.Append(Encoding.ASCII.GetString(new[] { (byte)inputByte }));

                                        if (inputByte == '\r')
                                        {
                                            DeviceCommand cmd = new DeviceCommand();
                                            // Each line is turned back into a command by
                                            // UnformatCommand and passed to Device.Send as soon as
                                            // its CR is read, so commands go out in file order.
                                            Device.Send(cmd.UnformatCommand(sbLine.ToString()));
                                            sbLine.Clear();
                                        }
                                    }
                                } while (inputByte >= 0);
                            }
                            else
                            {
                                // Shown both for a header with no CR within 100 characters and for
                                // a model mismatch.
                                MessageBox.Show(string.Format("Error loading presets file\r\n\n Non-preset file or incorrect device model."), "Application Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures while opening or reading the file and any exception
                        // thrown while unformatting or sending a line; lines sent before the
                        // failure stay sent.
                        MessageBox.Show(string.Format("Error loading presets file\r\n\n {0}", ex.Message), "Application Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }
    }

    /// <summary>
    /// One preset slot as listed in the window.
    /// </summary>
    public class PresetNamesV
    {
        /// <summary>
        /// Starts empty so the placeholder selection has a non-null name for the "Default"
        /// comparisons.
        /// </summary>
        public string Name { get; set; } = string.Empty;
    }
}
