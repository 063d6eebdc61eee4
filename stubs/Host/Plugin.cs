// Stand-in for the host program's plugin module (OBNELIN.Marker.GUI.Plugin): the device controller
// service that loads the scan controllers from a devices file into the host's device manager, and
// the device configuration dialog "ConfigureDevicesRequest". The devices file is this stand-in's own
// plain JSON: a list of {Name, IPAddress, CorrectionFile}.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Newtonsoft.Json;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Interactivity;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Plugin.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Mvvm;

namespace OBNELIN.Marker.GUI.Plugin
{
    public class PluginModule : IModule
    {
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterSingleton<DeviceControllerService>();
            containerRegistry.RegisterSingleton<ConfigureDevicesDialogService>();
            containerRegistry.RegisterDialog<ConfigureDevicesView, ConfigureDevicesViewModel>("ConfigureDevicesRequest");
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }

    /// <summary>
    /// The device configuration dialog; its views change the devices directly, so it has no
    /// buttons of its own.
    /// </summary>
    public class ConfigureDevicesViewModel : BaseDialogAwareViewModel
    {
        public ConfigureDevicesViewModel()
        {
            Title = "Configure devices";
        }
    }

    /// <summary>
    /// The fields of a scan controller that the device views edit.
    /// </summary>
    public abstract class ScanControllerFormViewModel : BindableBase
    {
        protected readonly DeviceControllerService _deviceControllerService;
        private string _name;
        private string _ipAddress;
        private string _correctionFile;

        protected ScanControllerFormViewModel(DeviceControllerService deviceControllerService)
        {
            _deviceControllerService = deviceControllerService;
        }

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public string IPAddress
        {
            get => _ipAddress;
            set => SetProperty(ref _ipAddress, value);
        }

        public string CorrectionFile
        {
            get => _correctionFile;
            set => SetProperty(ref _correctionFile, value);
        }
    }

    /// <summary>
    /// The scan controllers: the selected one is edited in Name, IPAddress and CorrectionFile.
    /// </summary>
    public class ActiveDevicesViewModel : ScanControllerFormViewModel
    {
        private ScanControllerEntry _selectedScanController;

        public ActiveDevicesViewModel(DeviceControllerService deviceControllerService)
            : base(deviceControllerService)
        {
            UpdateCommand = new DelegateCommand(OnUpdate);
            RemoveCommand = new DelegateCommand(OnRemove);
        }

        public ObservableCollection<ScanControllerEntry> ScanControllers => _deviceControllerService.ScanControllers;

        public ScanControllerEntry SelectedScanController
        {
            get => _selectedScanController;
            set
            {
                SetProperty(ref _selectedScanController, value);
                if (value != null)
                {
                    Name = value.Name;
                    IPAddress = value.IPAddress;
                    CorrectionFile = value.CorrectionFile;
                }
            }
        }

        public DelegateCommand UpdateCommand { get; }

        public DelegateCommand RemoveCommand { get; }

        private void OnUpdate()
        {
            if (SelectedScanController != null)
            {
                _deviceControllerService.UpdateScanController(SelectedScanController.Name,
                    new ScanControllerEntry { Name = Name, IPAddress = IPAddress, CorrectionFile = CorrectionFile });
                SelectedScanController = ScanControllers.FirstOrDefault(c => c.Name == Name);
            }
        }

        private void OnRemove()
        {
            if (SelectedScanController != null)
            {
                _deviceControllerService.RemoveScanController(SelectedScanController.Name);
            }
        }
    }

    /// <summary>
    /// Adds a scan controller.
    /// </summary>
    public class DeviceDirectoryViewModel : ScanControllerFormViewModel
    {
        public DeviceDirectoryViewModel(DeviceControllerService deviceControllerService)
            : base(deviceControllerService)
        {
            AddCommand = new DelegateCommand(OnAdd);
        }

        public DelegateCommand AddCommand { get; }

        private void OnAdd()
        {
            _deviceControllerService.AddScanController(new ScanControllerEntry { Name = Name, IPAddress = IPAddress, CorrectionFile = CorrectionFile });
            Name = null;
            IPAddress = null;
            CorrectionFile = null;
        }
    }
}

namespace OBNELIN.Marker.GUI.Plugin.Services
{
    /// <summary>
    /// A scan controller as the devices file stores it.
    /// </summary>
    public class ScanControllerEntry
    {
        public string Name { get; set; }

        public string IPAddress { get; set; }

        /// <summary>
        /// The correction file of its scan head.
        /// </summary>
        public string CorrectionFile { get; set; }
    }

    /// <summary>
    /// Keeps the host's device manager in step with the devices file: each change is written back
    /// to the file last imported and publishes DevicesChangedEvent.
    /// </summary>
    public class DeviceControllerService
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly MarkerAPI _markerAPI;

        public DeviceControllerService(IEventAggregator eventAggregator, MarkerAPI markerAPI)
        {
            _eventAggregator = eventAggregator;
            _markerAPI = markerAPI;
        }

        /// <summary>
        /// The scan controllers of the devices file, in its order.
        /// </summary>
        public ObservableCollection<ScanControllerEntry> ScanControllers { get; } = new ObservableCollection<ScanControllerEntry>();

        /// <summary>
        /// The devices file last imported; changes are written to it.
        /// </summary>
        public string DeviceConfigurationFile { get; private set; }

        /// <summary>
        /// Loads the scan controllers of the file (none when it is missing, empty or "[]").
        /// </summary>
        public void ImportDeviceConfiguration(string path)
        {
            var json = File.Exists(path) ? File.ReadAllText(path) : null;
            var entries = string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<List<ScanControllerEntry>>(json);
            DeviceConfigurationFile = path;
            ScanControllers.Clear();
            ScanControllers.AddRange(entries ?? new List<ScanControllerEntry>());
            UpdateDevices();
        }

        public void AddScanController(ScanControllerEntry scanController)
        {
            CheckName(scanController.Name, null);
            ScanControllers.Add(scanController);
            _markerAPI.DeviceManager.Devices.Add(CreateDevice(scanController));
            SaveAndUpdateDevices();
        }

        /// <summary>
        /// Replaces the scan controller with that name. Like the host, it keeps the device object
        /// and changes it in place; its IP address only when the edit changed it.
        /// </summary>
        public void UpdateScanController(string name, ScanControllerEntry scanController)
        {
            CheckName(scanController.Name, name);
            var index = IndexOf(name);
            var device = (BaseScanController)_markerAPI.DeviceManager.GetDevice(name);
            device.PluginMetadata.ShortLabel = scanController.Name;
            if (scanController.IPAddress != ScanControllers[index].IPAddress)
            {
                device.IPAddress = scanController.IPAddress;
            }
            device.ScanHeads.First().CorrectionFile = scanController.CorrectionFile;
            ScanControllers[index] = scanController;
            SaveAndUpdateDevices();
        }

        public void RemoveScanController(string name)
        {
            ScanControllers.RemoveAt(IndexOf(name));
            _markerAPI.DeviceManager.Devices.Remove((BaseScanController)_markerAPI.DeviceManager.GetDevice(name));
            SaveAndUpdateDevices();
        }

        private int IndexOf(string name)
            => ScanControllers.IndexOf(ScanControllers.Single(c => c.Name == name));

        /// <summary>
        /// Names identify the controllers: they must be unique and not blank.
        /// </summary>
        private void CheckName(string name, string oldName)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("A scan controller needs a name.");
            }
            if (name != oldName && ScanControllers.Any(c => c.Name == name))
            {
                throw new ArgumentException($"A scan controller named \"{name}\" exists already.");
            }
        }

        /// <summary>
        /// Writes the devices file after a change of the device objects and publishes
        /// DevicesChangedEvent.
        /// </summary>
        private void SaveAndUpdateDevices()
        {
            File.WriteAllText(DeviceConfigurationFile, JsonConvert.SerializeObject(ScanControllers, Formatting.Indented));
            _eventAggregator.GetEvent<DevicesChangedEvent>().Publish();
        }

        /// <summary>
        /// Rebuilds the device manager's scan controllers from the file and publishes
        /// DevicesChangedEvent.
        /// </summary>
        private void UpdateDevices()
        {
            var devices = _markerAPI.DeviceManager.Devices;
            devices.Clear();
            devices.AddRange(ScanControllers.Select(CreateDevice));
            _eventAggregator.GetEvent<DevicesChangedEvent>().Publish();
        }

        private static BaseScanController CreateDevice(ScanControllerEntry entry)
        {
            var scanController = new BaseScanController { IPAddress = entry.IPAddress };
            scanController.PluginMetadata.ShortLabel = entry.Name;
            scanController.ScanHeads.First().CorrectionFile = entry.CorrectionFile;
            return scanController;
        }
    }
}

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    /// <summary>
    /// The device configuration dialog: the scan controllers above, a new one below.
    /// </summary>
    public class ConfigureDevicesView : UserControl
    {
        public ConfigureDevicesView()
        {
            Content = new StackPanel { Width = 560, Children = { new ActiveDevicesView(), new DeviceDirectoryView() } };
        }
    }
}
