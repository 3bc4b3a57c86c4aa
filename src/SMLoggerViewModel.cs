/*
 * Drives the main window of a Modbus data logger. It edits the device list, stores it as XML and
 * starts and stops polling. It also lays out the dashboard widgets, plots one live parameter and
 * up to six series read back from CSV logs, and exports event reports to an xlsx workbook. UI
 * actions reach private methods through RelayCommands that are created on first read and then
 * reused. The isDataCollecting flag gates widget reordering, port refresh and the report commands,
 * and editing or opening a device file stops polling first. The CSV charts need a file picked
 * through OpenFileForTracing, or its second variant, before a show command can resolve the
 * columns.
 */
using EPROQCv2.Connection;
using EPROQCv2.Windows;
using GongSolutions.Wpf.DragDrop;
using IronXL;
using Microsoft.Win32;
using Newtonsoft.Json;
using OxyPlot;
using OxyPlot.Axes;
using RestSharp;
using SMLoggerFree.Connection;
using SMLoggerFree.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace SMLoggerFree.ViewModels
{
    /// <summary>
    /// Backs the main window. The device list it edits is the instance returned by
    /// ModBusDevicesCollection.getInstance when the view model is built, so anything else that
    /// holds that instance sees the same devices.
    /// </summary>
    public class SMLoggerViewModel : BaseViewModel
  {
    /// <summary>
    /// Keeps the live trace loop running while true. ShowChart and a successful start of collection
    /// raise it, and the loop reads it on each tick. It raises no change notification, so the view
    /// cannot bind to it.
    /// </summary>
    public bool IsChartCollectingRequired { get; set; } = false;
    /// <summary>
    /// True while polling runs. The start/stop toggle writes it from a thread-pool task, and
    /// deviceConnectionStatusChanged recomputes it from device statuses, so its value is whatever
    /// the last of those two writers set.
    /// </summary>
    private bool isDataCollecting = false;
    

    #region Fields
    private SMLoggerFree.Data.ModBusDevicesCollection _deviceCollection  = SMLoggerFree.Data.ModBusDevicesCollection.getInstance();
    private readonly SerialPort serialPort = new SerialPort("COM3");
    public ObservableCollection<String> DeviceNames { get; set; } = new ObservableCollection<String>();
    public ObservableCollection<String> DeviceParameters { get; set; } = new ObservableCollection<String>();
    /// <summary>
    /// Filled from the static deltas array, which is initialised before any instance field, so the
    /// list holds the four interval labels from the start.
    /// </summary>
    public ObservableCollection<string> AvailiableDeltas { get; set; } = new ObservableCollection<string>(deltas);
    private static string[] deltas = new string[]
      {
        "5 сек",
        "30 сек",
        "1 мин",
        "5 мин",
      };
    /// <summary>
    /// Maps each interval label to seconds. The trace loop looks up SelectedDeltaMeasure here for
    /// its sleep and its window size, so every label offered in AvailiableDeltas needs an
    /// identically spelled key.
    /// </summary>
    public Dictionary<string, int> DeltaValues = new Dictionary<string, int>
    {
      {"5 сек", 5 },
      {"30 сек", 30 },
      {"1 мин", 60 },
      {"5 мин", 300 },
    };
    /// <summary>
    /// Limits of the live chart's time axis. SetAxisLimits fills AxisMax and AxisMin with DateTime
    /// tick counts, not with OxyPlot date doubles.
    /// </summary>
    private double _axisMax = 100;
    public double AxisMax
    {
      get => _axisMax;
      set => Set(ref _axisMax, value);
    }
    private double _axisMin = 0;
    public double AxisMin
    {
      get => _axisMin;
      set => Set(ref _axisMin, value);
    }


    private double _axisStep = 40;
    public double AxisStep
    {
      get => _axisStep;
      set => Set(ref _axisStep, value);
    }

    private double _axisUnit = 5;
    public double AxisUnit
    {
      get => _axisUnit;
      set => Set(ref _axisUnit, value);
    }
    /// <summary>
    /// Vertical limits of the live chart, set by SetAxisLimitsY as a band around a sample value.
    /// </summary>
    private double _axisMaxY = 100;
    public double AxisMaxY
    {
      get => _axisMaxY;
      set => Set(ref _axisMaxY, value);
    }


    private double _axisMinY = 0;
    public double AxisMinY
    {
      get => _axisMinY;
      set => Set(ref _axisMinY, value);
    }

    /// <summary>
    /// Default interval label. It must be a key of DeltaValues, or the trace loop's first lookup
    /// throws.
    /// </summary>
    private string _selectedDeltaMeasure = "5 сек";
    /// <summary>
    /// True while a live trace loop runs. The loop sets it on each pass and clears it when it
    /// exits, and a new trace checks it to decide whether to reset the plotted points.
    /// </summary>
    private bool isTraceActive = false;
    /// <summary>
    /// Generation counter for the live trace. Each start increments it, and a loop keeps running
    /// only while its own number still matches, so starting a new trace retires the previous loop.
    /// </summary>
    private int traceNumber = 0;

    /// <summary>
    /// Time-axis limits of the file charts, kept apart from the live chart's limits so the two
    /// views do not disturb each other.
    /// </summary>
    private double _axisMaxFile = 100;
    public double AxisMaxFile
    {
      get => _axisMaxFile;
      set => Set(ref _axisMaxFile, value);
    }
    private double _axisMinFile = 0;
    public double AxisMinFile
    {
      get => _axisMinFile;
      set => Set(ref _axisMinFile, value);
    }
    private double _axisMinFileVisible = 0;
    public double AxisMinFileVisible
    {
      get => _axisMinFileVisible;
      set => Set(ref _axisMinFileVisible, value);
    }


    private double _axisStepFile = 40;
    public double AxisStepFile
    {
      get => _axisStepFile;
      set => Set(ref _axisStepFile, value);
    }

    private double _axisUnitFile = 5;
    public double AxisUnitFile
    {
      get => _axisUnitFile;
      set => Set(ref _axisUnitFile, value);
    }

    /// <summary>
    /// One of six visibility switches for the file-chart series. All start visible, and only the
    /// view changes them.
    /// </summary>
    private bool paramVisibility1 = true;
    public bool ParamVisibility1
    {
      get => paramVisibility1;
      set => Set(ref paramVisibility1, value);
    }
    
    private bool paramVisibility2 = true;
    public bool ParamVisibility2
    {
      get => paramVisibility2;
      set => Set(ref paramVisibility2, value);
    }
    
    private bool paramVisibility3 = true;
    public bool ParamVisibility3
    {
      get => paramVisibility3;
      set => Set(ref paramVisibility3, value);
    }
    
    private bool paramVisibility4 = true;
    public bool ParamVisibility4
    {
      get => paramVisibility4;
      set => Set(ref paramVisibility4, value);
    }
    
    private bool paramVisibility5 = true;
    public bool ParamVisibility5
    {
      get => paramVisibility5;
      set => Set(ref paramVisibility5, value);
    }
    
    private bool paramVisibility6 = true;
    public bool ParamVisibility6
    {
      get => paramVisibility6;
      set => Set(ref paramVisibility6, value);
    }
    /// <summary>
    /// Grid line thickness of the first file chart. ChangeGridOptionsFirst flips it between 0 and
    /// 1.
    /// </summary>
    private int gridThicknessFirst = 0;
    public int GridThicknessFirst
    {
      get => gridThicknessFirst;
      set => Set(ref gridThicknessFirst, value);
    }
    
    private int gridThicknessSecond = 0;
    public int GridThicknessSecond
    {
      get => gridThicknessSecond;
      set => Set(ref gridThicknessSecond, value);
    }
    
    /// <summary>
    /// Column names offered for the first CSV file, without the date/time column, filled by
    /// OpenFileForTracing. The second list does the same for the second file through
    /// OpenFileForTracingSecond.
    /// </summary>
    public ObservableCollection<string> DeviceParametersForFileTracing { get; set; } = new ObservableCollection<String>();
    public ObservableCollection<string> DeviceParametersForFileTracingSecond { get; set; } = new ObservableCollection<String>();

    private string _labelOnChartFile;
    public string LabelOnChartFile
    {
      get => _labelOnChartFile;
      set => Set(ref _labelOnChartFile, value);
    }
    
    /// <summary>
    /// Chooses which layout the view shows. SwitchToTracingFromFile flips it.
    /// </summary>
    private bool selectUiForFile = true;
    public bool SelectUiForFile
    {
      get => selectUiForFile;
      set => Set(ref selectUiForFile, value);
    }
    
    /// <summary>
    /// Full path of the second CSV file, as chosen in the dialog. ShowChartFromFileNewSecond reads
    /// from this path.
    /// </summary>
    private string dataSetFileNameSecond;
    public string DataSetFileNameSecond
    {
      get => dataSetFileNameSecond;
      set => Set(ref dataSetFileNameSecond, value);
    }
    
    /// <summary>
    /// The second file's name without its folder, for display only.
    /// </summary>
    private string dataSetFileNameRealSecond;
    public string DataSetFileNameRealSecond
    {
      get => dataSetFileNameRealSecond;
      set => Set(ref dataSetFileNameRealSecond, value);
    }

    /// <summary>
    /// Full path of the first CSV file. ShowChartFromFileNew reopens the file from this path each
    /// time it runs, so the file must still exist then.
    /// </summary>
    private string dataSetFileName;
    public string DataSetFileName
    {
      get => dataSetFileName;
      set => Set(ref dataSetFileName, value);
    }

    /// <summary>
    /// The first file's name without its folder, for display only.
    /// </summary>
    private string dataSetFileNameReal;
    public string DataSetFileNameReal
    {
      get => dataSetFileNameReal;
      set => Set(ref dataSetFileNameReal, value);
    }

    // Выбранный прараметр для трансляции данных из файла
    private string _selectedParameterForFileTracing;
    /// <summary>
    /// Slots 0 to 2 (this one, 1 and 2) feed the first file chart, and slots 3 to 5 feed the
    /// second. A null slot resolves to column 0, and the loader skips column 0, so that series
    /// stays empty.
    /// </summary>
    public string SelectedParameterForFileTracing
    {
      get => _selectedParameterForFileTracing;
      set => Set(ref _selectedParameterForFileTracing, value);
    }
    
    // Выбранный прараметр для трансляции данных из файла
    private string _selectedParameterForFileTracing1;
    public string SelectedParameterForFileTracing1
    {
      get => _selectedParameterForFileTracing1;
      set => Set(ref _selectedParameterForFileTracing1, value);
    }
        
    // Выбранный прараметр для трансляции данных из файла
    private string _selectedParameterForFileTracing2;
    public string SelectedParameterForFileTracing2
    {
      get => _selectedParameterForFileTracing2;
      set => Set(ref _selectedParameterForFileTracing2, value);
    }
        
    // Выбранный прараметр для трансляции данных из файла
    private string _selectedParameterForFileTracing3;
    public string SelectedParameterForFileTracing3
    {
      get => _selectedParameterForFileTracing3;
      set => Set(ref _selectedParameterForFileTracing3, value);
    }
        
    // Выбранный прараметр для трансляции данных из файла
    private string _selectedParameterForFileTracing4;
    public string SelectedParameterForFileTracing4
    {
      get => _selectedParameterForFileTracing4;
      set => Set(ref _selectedParameterForFileTracing4, value);
    }

    // Выбранный прараметр для трансляции данных из файла
    private string _selectedParameterForFileTracing5;
    public string SelectedParameterForFileTracing5
    {
      get => _selectedParameterForFileTracing5;
      set => Set(ref _selectedParameterForFileTracing5, value);
    }

    #endregion

    #region DragDrop
    public override void DragOver(IDropInfo dropInfo)
    {
      base.DragOver(dropInfo);
    }

    /// <summary>
    /// Reorders a dashboard widget and makes the same move in the owning device's parameter list.
    /// This happens only while polling is stopped; during collection the drop is ignored entirely.
    /// The old index is read before base.Drop moves the item and the new index after it.
    /// </summary>
    public override void Drop(IDropInfo dropInfo)
    {
      if (!isDataCollecting)
      {
        int oldIndex = WidgetCollection.IndexOf((BasicWidget)dropInfo.Data);
        base.Drop(dropInfo);
        BasicWidget droppedItem = (BasicWidget)dropInfo.Data;
        int newIndex = WidgetCollection.IndexOf((BasicWidget)dropInfo.Data);
        int paramsCount = 0;

        // Each device is searched for a parameter whose name and device name match the dropped
        // widget's labels. paramsCount holds the first device's own count on the first pass and
        // the previous device's count on later passes, and GetIndex receives that value.
        foreach (ModBusDevice device in DeviceCollection.devices)
        {
          ModBusParameter movedParameter = device.parameters.Find(x => x.name == droppedItem.lblParameterName.Content.ToString() && device.name == droppedItem.lblDeviceName.Content.ToString());
          if (paramsCount == 0)
          {
            paramsCount = device.parameters.Count;
          }
          if (movedParameter != null)
          {
            // The parameter is taken out at its current position and reinserted at the position
            // GetIndex derives from the widget indices. Removing first shifts the later items down
            // by one before the insert.
            int currentIndex = device.parameters.IndexOf(movedParameter);
            int targetIndex = GetIndex(newIndex, paramsCount, oldIndex, 1);
            device.parameters.RemoveAt(currentIndex);
            device.parameters.Insert(targetIndex, movedParameter);
          }
          paramsCount = device.parameters.Count;
        }
      }
    }

    /// <summary>
    /// Turns a position in the widget list into a position in one device's parameter list. While
    /// both indices lie past paramsCount, it strips one device block and recurses; otherwise it
    /// subtracts one for the header widget. For example, newIndex = 3 with paramsCount = 5 returns
    /// 2.
    /// </summary>
    public int GetIndex(int newIndex, int paramsCount, int oldIndex, int inc)
    {
      if (oldIndex > paramsCount && newIndex > paramsCount)
      {
        inc++;
        oldIndex -= paramsCount;
        newIndex = newIndex - paramsCount - 1;
        // Each level takes off one device's header and parameters. For example, with
        // paramsCount = 4, oldIndex = 6, newIndex = 7 and inc = 1, the result is 7 − 4 − 1 − 1 = 1.
        newIndex = GetIndex(newIndex, paramsCount, oldIndex, inc);
      }
      else
      {
        newIndex--;
        return newIndex;
      }
      return newIndex;
    }
    #endregion

    #region LoadFileOnStart
    private RelayCommand loadFileOnStart;
    /// <summary>
    /// Reloads the device file named in the settings as last used, then creates a SerialPortWatcher
    /// that receives this view model. The watcher is not kept in a field here.
    /// </summary>
    public RelayCommand LoadFileOnStart
    {
      get
      {
        return loadFileOnStart ??
          (loadFileOnStart = new RelayCommand(obj =>
          {
            LoadFileWithSettings(SMLoggerFree.Data.Settings.Instance.lastFileName);
            SerialPortWatcher watcher = new SerialPortWatcher(this);
          }));
      }
    }
    #endregion

    #region LogPanel
    private string lineFormatted;
    public string LineFormatted
    {
      get => lineFormatted;
      set => Set(ref lineFormatted, value);
    }

    /// <summary>
    /// Appends one stamped line to the whole log text and reassigns it, which raises the change
    /// notification. A message m becomes "[time]   m" followed by CRLF, with the long time format
    /// of the current culture. The text only grows.
    /// </summary>
    public void LogToLogPanel(string val)
    {
      LineFormatted = LineFormatted + "[" + DateTime.Now.ToLongTimeString() + "]   " + val + "\r\n";
    }
    #endregion

    #region Devices
    /// <summary>
    /// The device collection bound by the view. All device commands, polling and widgets work on
    /// its devices list and its connections dictionary.
    /// </summary>
    public SMLoggerFree.Data.ModBusDevicesCollection DeviceCollection
    {
      get => _deviceCollection;
      set => Set(ref _deviceCollection, value);
    }

    /// <summary>
    /// The device row selected in the grid, used by delete and parameter editing. The move and
    /// status commands use SelectedDgIndex instead, so both must point at the same row.
    /// </summary>
    private ModBusDevice currentItem;
    public ModBusDevice CurrentItem
    {
      get => currentItem;
      set => Set(ref currentItem, value);
    }

    private int selectedDgIndex;
    public int SelectedDgIndex
    {
      get => selectedDgIndex;
      set => Set(ref selectedDgIndex, value);
    }

    private RelayCommand deleteOneDeviceCommand;
    public RelayCommand DeleteOneDeviceCommand
    {
      get
      {
        return deleteOneDeviceCommand ??
          (deleteOneDeviceCommand = new RelayCommand(obj =>
          {
            DeleteOneDevice();
          }));
      }
    }

    private RelayCommand addDeviceCommand;
    public RelayCommand AddDeviceCommand
    {
      get
      {
        return addDeviceCommand ??
          (addDeviceCommand = new RelayCommand(obj =>
          {
            AddDevice();
          }));
      }
    }

    private RelayCommand clearDeviceCommand;
    public RelayCommand ClearDeviceCommand
    {
      get
      {
        return clearDeviceCommand ??
          (clearDeviceCommand = new RelayCommand(obj =>
          {
            ClearDevice();
          }));
      }
    }

    private RelayCommand upDeviceCommand;
    public RelayCommand UpDeviceCommand
    {
      get
      {
        return upDeviceCommand ??
          (upDeviceCommand = new RelayCommand(obj =>
          {
            UpDevice();
          }));
      }
    }

    private RelayCommand downDeviceCommand;
    public RelayCommand DownDeviceCommand
    {
      get
      {
        return downDeviceCommand ??
          (downDeviceCommand = new RelayCommand(obj =>
          {
            DownDevice();
          }));
      }
    }

    /// <summary>
    /// Moves the selected device up by one place; a device already at the top is reinserted at 0.
    /// An index outside the list, such as -1 when no row is selected, throws on the indexer and
    /// leads to the error box.
    /// </summary>
    private void UpDevice()
    {
      try
      {
        ModBusDevice device = DeviceCollection.devices[SelectedDgIndex];
        int newIndex = SelectedDgIndex - 1;
        if (newIndex < 0)
        {
          newIndex = 0;
        }
        DeviceCollection.devices.Remove(device);
        DeviceCollection.devices.Insert(newIndex, device);
      }
      catch
      {
        MessageBox.Show("Нельзя переместить пустое значение!", "Ошибка перемещения", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
    }

    /// <summary>
    /// Moves the selected device down by one place, clamped to the last index, so the last device
    /// stays last. Remove runs before Insert, and a target of Count − 1 then appends at the end of
    /// the shortened list.
    /// </summary>
    private void DownDevice()
    {
      try
      {
        ModBusDevice device = DeviceCollection.devices[SelectedDgIndex];
        int newIndex = SelectedDgIndex + 1;
        if (newIndex > DeviceCollection.devices.Count - 1)
        {
          newIndex = DeviceCollection.devices.Count - 1;
        }
        DeviceCollection.devices.Remove(device);
        DeviceCollection.devices.Insert(newIndex, device);
      }
      catch
      {
        MessageBox.Show("Ошибка при перемещении элемента! Вы перемещаете пустой элемент?", "Ошибка перемещения", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
    }

    /// <summary>
    /// Appends a device named from the next ordinal: a list of two devices gives a name ending in
    /// 3. Its parameters are read from the default-parameters XML.
    /// </summary>
    public void AddDevice()
    {
      List<ModBusParameter> parameters = new List<ModBusParameter>();
      int deviceNumber = DeviceCollection.devices.Count + 1;
      try
      {
        XmlSerializer serializer = new XmlSerializer(typeof(List<ModBusParameter>));
        using (FileStream stream = new FileStream(SMLoggerFree.Data.Settings.Instance.DefaultParametersPath, FileMode.Open))
        {
          // Default parameters come from the file chosen in the menu, basic_config.xml beside the
          // executable until one is chosen. Any failure leaves the new device with an empty
          // parameter list.
          parameters = (List<ModBusParameter>)serializer.Deserialize(stream);
        }
      }
      catch (Exception)
      {
      }
      DeviceCollection.devices.Add(new ModBusDevice() { name = "Устройство " + deviceNumber.ToString(), parameters = parameters });
    }

    /// <summary>
    /// Asks only when the list is non-empty. Only Yes clears the list; No and Cancel keep it.
    /// </summary>
    public void ClearDevice()
    {
      if (DeviceCollection.devices.Count > 0)
      {
        MessageBoxResult result = MessageBox.Show("Вы уверены что хотите очистить список устройств?", "Очистка списка устройств", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
        {
          DeviceCollection.devices.Clear();
        }
      }
    }

    /// <summary>
    /// With no selection, reading CurrentItem.name throws before any prompt, and the catch shows
    /// its message. Only Yes removes the device.
    /// </summary>
    public void DeleteOneDevice()
    {
      try
      {
        MessageBoxResult result = MessageBox.Show("Вы уверены что хотите удалить устройство: " + CurrentItem.name, "Удаление устройства", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
        {
          DeviceCollection.devices.Remove(CurrentItem);
        }
      }
      catch
      {
        MessageBox.Show("Вы пытаетесь удалить пустой объект!");
      }
    }

    private RelayCommand editParametersCommand;
    public RelayCommand EditParametersCommand
    {
      get
      {
        return editParametersCommand ??
          (editParametersCommand = new RelayCommand(obj =>
          {
            EditParameters();
          }));
      }
    }

    /// <summary>
    /// Stops polling first when it is running and waits for the toggle to finish, so the parameter
    /// list is not replaced under active connections. The dialog receives the current list, and
    /// only an OK result replaces it. A null CurrentItem throws into the catch.
    /// </summary>
    private async void EditParameters()
    {
      if (isDataCollecting)
      {
        await mnuStartStopCollectData_Click();
      }
      try
      {
        DeviceParametersWindow parametersWindow = new DeviceParametersWindow(CurrentItem.parameters, CurrentItem.name);
        if (parametersWindow.ShowDialog().Value)
        {
          CurrentItem.parameters = parametersWindow.parameters;
        }
      }
      catch
      {
        MessageBox.Show("Ошибка обработки. Возможно вы пытаетесь добавить параметры в пустое устройство", "Настрока параметров", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
    }
    #endregion

    #region Support
    private RelayCommand supportCommand;
    public RelayCommand SupportCommand
    {
      get
      {
        return supportCommand ??
          (supportCommand = new RelayCommand(obj =>
          {
            OpenSupportWindow();
          }));
      }
    }

    private RelayCommand instructionSupportCommand;
    public RelayCommand InstructionSupportCommand
    {
      get
      {
        return instructionSupportCommand ??
          (instructionSupportCommand = new RelayCommand(obj =>
          {
            OpenInstruction();
          }));
      }
    }

    private RelayCommand protocolSupportCommand;
    public RelayCommand ProtocolSupportCommand
    {
      get
      {
        return protocolSupportCommand ??
          (protocolSupportCommand = new RelayCommand(obj =>
          {
            OpenProtocol();
          }));
      }
    }

    /// <summary>
    /// Builds the path from the current working directory, not from the executable's folder, and
    /// passes it to Process.Start. Failures are not caught here. OpenProtocol works the same way
    /// for its PDF.
    /// </summary>
    public void OpenInstruction()
    {
      string path = Directory.GetCurrentDirectory() + "\\SmLogger_v2.0Instruction.pdf";
      Process.Start(path);
    }

    public void OpenProtocol()
    {
      string path = Directory.GetCurrentDirectory() + "\\ModbusProtocolInstruction.pdf";
      Process.Start(path);
    }

    public void OpenSupportWindow()
    {
      MessageBox.Show("При возникновении трудностей отправляйте письмо на адрес support@helpdesk.example с вложенным скриншотом ошибки.", "Информация", MessageBoxButton.OK);
    }
    #endregion

    #region SettingsFiles
    private RelayCommand openFileCommand;
    public RelayCommand OpenFileCommand
    {
      get
      {
        return openFileCommand ??
          (openFileCommand = new RelayCommand(obj =>
          {
            OpenFile();
          }));
      }
    }

    private RelayCommand defaultParametersOpenFileCommand;
    public RelayCommand DefaultParametersOpenFileCommand
    {
      get
      {
        return defaultParametersOpenFileCommand ??
          (defaultParametersOpenFileCommand = new RelayCommand(obj =>
          {
            OpenDefaultSettingsFile();
          }));
      }
    }

    private RelayCommand lastOpenFileCleanCommand;
    public RelayCommand LastOpenFileCleanCommand
    {
      get
      {
        return lastOpenFileCleanCommand ??
          (lastOpenFileCleanCommand = new RelayCommand(obj =>
          {
            LastOpenFileClean();
          }));
      }
    }

    /// <summary>
    /// Only records the chosen path in the settings. AddDevice reads the file each time it runs, so
    /// later edits to that file affect only devices added afterwards.
    /// </summary>
    public void OpenDefaultSettingsFile()
    {
      try
      {
        OpenFileDialog open = new OpenFileDialog();
        open.FileName = "";
        open.Filter = "XML Files (*.xml)|*.xml";
        if (open.ShowDialog() == true)
        {
          SMLoggerFree.Data.Settings.Instance.DefaultParametersPath = open.FileName;
        }
      }
      catch
      {
        MessageBox.Show("Произошла ошибка при открытии файла. Проверьте правильноть выбора и попробуйте снова!", "Ошибка открытия файла", MessageBoxButton.OK);
      }
    }

    /// <summary>
    /// Stops polling first when it is running, then loads the chosen XML through
    /// LoadFileWithSettings. A cancelled dialog changes nothing.
    /// </summary>
    public async void OpenFile()
    {
      if (isDataCollecting)
      {
        await mnuStartStopCollectData_Click();
      }
      try
      {
        OpenFileDialog open = new OpenFileDialog();
        open.FileName = "";
        open.Filter = "XML Files (*.xml)|*.xml";
        if (open.ShowDialog() == true)
        {
          LoadFileWithSettings(open.FileName);
        }
      }
      catch
      {
        MessageBox.Show("Произошла ошибка при открытии файла. Проверьте правильноть выбора и попробуйте снова!", "Ошибка открытия файла", MessageBoxButton.OK);
      }
    }

    /// <summary>
    /// Forgets the current device file, so the next SaveFile falls through to the Save As dialog.
    /// </summary>
    private void LastOpenFileClean()
    {
      SMLoggerFree.Data.Settings.Instance.lastFileName = "";
    }

    /// <summary>
    /// Replaces the device list with the devices in the XML file and remembers the path for
    /// SaveFile and the next start. Errors go to the log panel rather than a message box, and the
    /// remembered path keeps its old value.
    /// </summary>
    private void LoadFileWithSettings(string filePath)
    {
      try
      {
        XmlSerializer serializer = new XmlSerializer(typeof(List<ModBusDevice>));
        using (FileStream stream = new FileStream(filePath, FileMode.Open))
        {
          // The device list is cleared only after the file has been read. A missing or malformed
          // file therefore keeps the current devices.
          List<ModBusDevice> devices = (List<ModBusDevice>)serializer.Deserialize(stream);
          DeviceCollection.devices.Clear();
          foreach (ModBusDevice device in devices)
          {
            DeviceCollection.devices.Add(device);
          }
        }
        // Recorded only after a successful read, so a file that fails to load is never remembered.
        SMLoggerFree.Data.Settings.Instance.lastFileName = filePath;
      }
      catch (Exception)
      {
        LogToLogPanel("Ошибка при загрузке настроек!");
      }
    }

    private RelayCommand exitCommand;
    public RelayCommand ExitCommand
    {
      get
      {
        return exitCommand ??
          (exitCommand = new RelayCommand(obj =>
          {
            Application.Current.Shutdown();
          }));
      }
    }

    private void ClearLog()
    {
      MessageBoxResult result = MessageBox.Show("Вы уверены что хотите очистить лог?", "SMLogger", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
      if (result == MessageBoxResult.Yes)
      {
      }
    }

    private RelayCommand saveFileCommand;
    public RelayCommand SaveFileCommand
    {
      get
      {
        return saveFileCommand ??
          (saveFileCommand = new RelayCommand(obj =>
          {
            SaveFile();
          }));
      }
    }

    private RelayCommand saveFileAsCommand;
    public RelayCommand SaveFileAsCommand
    {
      get
      {
        return saveFileAsCommand ??
          (saveFileAsCommand = new RelayCommand(obj =>
          {
            SaveFileAs();
          }));
      }
    }

    /// <summary>
    /// Overwrites the remembered file with the current device list. The list is copied into a plain
    /// List because the serializer is built for List&lt;ModBusDevice&gt;. Any failure, such as a
    /// removed folder or a locked file, falls back to Save As.
    /// </summary>
    private void SaveFile()
    {
      if (SMLoggerFree.Data.Settings.Instance.lastFileName != "")
      {
        try
        {
          // Empties the file first; the writer then serializes the copied list from the start of
          // the file.
          File.WriteAllText(SMLoggerFree.Data.Settings.Instance.lastFileName, "");
          XmlSerializer serializer = new XmlSerializer(typeof(List<ModBusDevice>));
          TextWriter writer = new StreamWriter(SMLoggerFree.Data.Settings.Instance.lastFileName);
          List<ModBusDevice> devices = new List<ModBusDevice>(DeviceCollection.devices);
          serializer.Serialize(writer, devices);
          writer.Close();
        }
        catch (Exception)
        {
          SaveFileAs();
        }
      }
      else
      {
        SaveFileAs();
      }
    }

    /// <summary>
    /// Prompts for a path, remembers it as the current file and writes the device list. Unlike in
    /// SaveFile, errors here are not caught.
    /// </summary>
    private void SaveFileAs()
    {
      SaveFileDialog save = new SaveFileDialog();
      save.Filter = "XML Files (*.xml)|*.xml";
      if (save.ShowDialog() == true)
      {
        File.WriteAllText(save.FileName, "");
        // The path is remembered before serializing, so later saves go to this file.
        SMLoggerFree.Data.Settings.Instance.lastFileName = save.FileName;
        XmlSerializer serializer = new XmlSerializer(typeof(List<ModBusDevice>));
        if (save.FileName.Trim() != "")
        {
          TextWriter writer = new StreamWriter(save.FileName);
          List<ModBusDevice> devices = new List<ModBusDevice>(DeviceCollection.devices);
          serializer.Serialize(writer, devices);
          writer.Close();
        }
      }
    }
    #endregion

    #region CollectData
    private RelayCommand collectDataCommand;
    public RelayCommand CollectDataCommand
    {
      get
      {
        return collectDataCommand ??
          (collectDataCommand = new RelayCommand(obj =>
          {
            // The toggle is started without being awaited. The command returns at once, and the
            // work runs on a thread-pool task.
            mnuStartStopCollectData_Click();
          }));
      }
    }

    /// <summary>
    /// Returns false when any logFileName occurs two or more times, using ordinal, case-sensitive
    /// matching. For prefixes a, b, a the groups are a:2 and b:1, so it returns false. Devices
    /// without a prefix form one group, so two such devices also count as a repeat. An empty device
    /// list returns true.
    /// </summary>
    private bool AreLogPrefixesUnique()
    {
      List<string> prefixes = new List<string>();
      foreach (ModBusDevice device in DeviceCollection.devices)
      {
        prefixes.Add(device.logFileName);
      }

      // Sorting by count puts the largest group first, so the first group checked decides the
      // result.
      var groupedPrefixes = prefixes
        .GroupBy(x => x)
        .Select(g => new { Prefix = g.Key, Count = g.Count() })
        .OrderByDescending(x => x.Count);

      foreach (var item in groupedPrefixes)
      {
        if (item.Count > 1)
          return false;
      }
      return true;
    }

    /// <summary>
    /// Toggles polling on a thread-pool task. To start, it wires and configures each device that
    /// has parameters and connects it; collection counts as started once at least one device
    /// connects. To stop, it disconnects every device and every stored connection and empties the
    /// dashboard. The prefix check runs before either branch, so with repeated prefixes neither
    /// branch runs and the flag is set to false.
    /// </summary>
    private async Task mnuStartStopCollectData_Click()
    {
      await Task.Run(() =>
      {
        if (AreLogPrefixesUnique())
        {
          if (!isDataCollecting)
          {
            LogToLogPanel("Сбор данных запущен пользователем");
            bool isAnyDeviceConnected = false;
            for (int i = 0; i < DeviceCollection.devices.Count; i++)
            {
              ModBusDevice device = DeviceCollection.devices[i];
              if (device.parameters.Count == 0)
              {
                LogToLogPanel("В устройстве <" + device.name + "> не ни одного параметра! Чтение не возможно!");
              }
              else
              {
                // Removing each handler before adding it keeps one subscription per device,
                // however many times collection is started.
                device.PropertyChanged -= deviceConnectionStatusChanged;
                device.PropertyChanged += deviceConnectionStatusChanged;
                device.LastErrorChanged -= deviceErrorChanged;
                device.LastErrorChanged += deviceErrorChanged;
                // Settings are copied onto each device at every start, so a change in the settings
                // takes effect on the next start.
                device.reconnectInterval = SMLoggerFree.Data.Settings.Instance.reconnectionInterval;
                device.maxReadErrors = SMLoggerFree.Data.Settings.Instance.maxReconnectionTimes;
                device.SendToTemoteServer = SMLoggerFree.Data.Settings.Instance.sendToRemoteServer;
                device.RemoteServerLogin = SMLoggerFree.Data.Settings.Instance.remoteServerLogin;
                device.RemoteServerPassword = SMLoggerFree.Data.Settings.Instance.remoteServerPassword;

                // Connect receives the shared collection and the report configuration. A false
                // result disconnects the device again and logs its name, and the loop goes on to
                // the next device.
                if (device.Connect(DeviceCollection, ConfigForReport))
                {
                  isAnyDeviceConnected = true;
                }
                else
                {
                  device.disconnect(true);
                  LogToLogPanel("Ошибка подключения при первом старте, сбор данных остановлен " + device.name);
                }
              }
            }

            // GetDevicesInformation and showWidgets move their work onto the UI thread themselves,
            // so they can be called from this task.
            if (isAnyDeviceConnected)
            {
              GetDevicesInformation();
              showWidgets();
              isDataCollecting = true;
              IsChartCollectingRequired = true;
            }
            else
            {
              LogToLogPanel("Ни одного подключенного устройства. Обработка прервана!");
            }
          }
          else
          {
            LogToLogPanel("Сбор данных остановлен пользователем");
            for (int i = 0; i < DeviceCollection.devices.Count; i++)
            {
              DeviceCollection.devices[i].disconnect(true);
            }
            // The keys are copied to a list first, and each stored connection is disconnected
            // through that list before stopAllConnections runs.
            List<string> connectionKeys = DeviceCollection.connections.Keys.ToList();
            for (int i = 0; i < DeviceCollection.connections.Count; i++)
            {
              DeviceCollection.connections[connectionKeys[i]].Disconnect();
            }
            DeviceCollection.stopAllConnections();
            // A new empty collection clears the dashboard widgets.
            WidgetCollection = new ObservableCollection<BasicWidget>();
            isDataCollecting = false;
          }
        }
        else
        {
          LogToLogPanel("У некоторых устройств одинаковый префикс файла логгирования. Измените имена и повторите попытку.");
          isDataCollecting = false;
        }
      });
    }
    #endregion

    #region Chart
    private RelayCommand showChartCommand;
    public RelayCommand ShowChartCommand
    {
      get
      {
        return showChartCommand ??
          (showChartCommand = new RelayCommand(obj =>
          {
            ShowChart();
          }));
      }
    }

    private RelayCommand stopChartCommand;
    public RelayCommand StopChartCommand
    {
      get
      {
        return stopChartCommand ??
          (stopChartCommand = new RelayCommand(obj =>
          {
            StopChart();
          }));
      }
    }

    /// <summary>
    /// Raises the keep-running flag before starting, so a loop that StopChart has just halted does
    /// not stop the new one at its first check. The trace itself runs on the thread pool.
    /// </summary>
    private async void ShowChart()
    {
      IsChartCollectingRequired = true;
      await Task.Run(() =>
      {
        TraceDataOnChartNew();
      });
    }

    /// <summary>
    /// The loop sees the cleared flag at its next check. Because it sleeps one interval per tick,
    /// exiting can take up to 300 seconds with the longest label.
    /// </summary>
    private void StopChart()
    {
      IsChartCollectingRequired = false;
    }
    #endregion

    #region Widgets
    private ObservableCollection<BasicWidget> _widgetCollection;
    public ObservableCollection<BasicWidget> WidgetCollection
    {
      get => _widgetCollection;
      set => Set(ref _widgetCollection, value);
    }

    private void onWidgetCollectionChanged(object sender, System.EventArgs e)
    {
    }

    private RelayCommand showWidgetsCommand;
    public RelayCommand ShowWidgetsCommand
    {
      get
      {
        return showWidgetsCommand ??
          (showWidgetsCommand = new RelayCommand(obj =>
          {
            showPreWidgets();
          }));
      }
    }

    /// <summary>
    /// Rebuilds the dashboard on the UI thread from connected devices only. Each device gets a
    /// header widget built from its first parameter, then one widget per parameter marked
    /// displayDashboard. For example, parameters A (shown) and B (hidden) give a header and then A;
    /// a device with no parameters adds nothing.
    /// </summary>
    private void showWidgets()
    {
      Application.Current.Dispatcher.Invoke(() =>
      {
        cleanWidgets();

        foreach (ModBusDevice device in DeviceCollection.devices)
        {
          if (device.isConnected)
          {
            bool isHeaderAdded = false;
            foreach (ModBusParameter parameter in device.parameters)
            {
              if (!isHeaderAdded)
              {
                WidgetCollection.Add(new BasicWidget(device, parameter, "", device.updateInterval));
                isHeaderAdded = true;
              }
              if (parameter.displayDashboard)
              {
                WidgetCollection.Add(new BasicWidget(device, parameter, device.updateInterval));
              }
            }
          }
        }
        // Detaching before attaching keeps a single subscription on the collection.
        WidgetCollection.CollectionChanged -= onWidgetCollectionChanged;
        WidgetCollection.CollectionChanged += onWidgetCollectionChanged;
      });
    }

    /// <summary>
    /// Same layout as showWidgets, but every device is included whatever its connection state, so
    /// the dashboard can be arranged before polling starts.
    /// </summary>
    private void showPreWidgets()
    {
      Application.Current.Dispatcher.Invoke(() =>
      {
        cleanWidgets();

        foreach (ModBusDevice device in DeviceCollection.devices)
        {
          bool isHeaderAdded = false;
          foreach (ModBusParameter parameter in device.parameters)
          {
            if (!isHeaderAdded)
            {
              WidgetCollection.Add(new BasicWidget(device, parameter, "", device.updateInterval));
              isHeaderAdded = true;
            }
            if (parameter.displayDashboard)
            {
              WidgetCollection.Add(new BasicWidget(device, parameter, device.updateInterval));
            }
          }
        }
        WidgetCollection.CollectionChanged -= onWidgetCollectionChanged;
        WidgetCollection.CollectionChanged += onWidgetCollectionChanged;
      });
    }

    /// <summary>
    /// Swaps in a new empty collection through the property setter instead of clearing the old
    /// instance.
    /// </summary>
    private void cleanWidgets()
    {
      WidgetCollection = new ObservableCollection<BasicWidget>();
    }
    #endregion

    #region Commands

    #region ChangeUiForTracingFromFile
    private RelayCommand changeUiForTracingFromFileCommand;
    public RelayCommand ChangeUiForTracingFromFileCommand
    {
      get
      {
        return changeUiForTracingFromFileCommand ??
          (changeUiForTracingFromFileCommand = new RelayCommand(obj =>
          {
            SwitchToTracingFromFile();
          }));
      }
    }
    #endregion
    #region ChangeGridOptionsFirst
    private RelayCommand changeGridOptionsFirst;
    public RelayCommand ChangeGridOptionsFirstCommand
    {
      get
      {
        return changeGridOptionsFirst ??
          (changeGridOptionsFirst = new RelayCommand(obj =>
          {
            ChangeGridOptionsFirst();
          }));
      }
    }
    #endregion
    #region ChangeGridOptionsSecond
    private RelayCommand changeGridOptionsSecond;
    public RelayCommand ChangeGridOptionsSecondCommand
    {
      get
      {
        return changeGridOptionsSecond ??
          (changeGridOptionsSecond = new RelayCommand(obj =>
          {
            ChangeGridOptionsSecond();
          }));
      }
    }
    #endregion
    #region OpenFileForTracing
    private RelayCommand openFileForTracingCommand;
    public RelayCommand OpenFileForTracingCommand
    {
      get
      {
        return openFileForTracingCommand ??
          (openFileForTracingCommand = new RelayCommand(obj =>
          {
            OpenFileForTracing();
          }));
      }
    }
    #endregion

    #region OpenFileForTracingSecond
    private RelayCommand openFileForTracingSecondCommand;
    public RelayCommand OpenFileForTracingSecondCommand
    {
      get
      {
        return openFileForTracingSecondCommand ??
          (openFileForTracingSecondCommand = new RelayCommand(obj =>
          {
            OpenFileForTracingSecond();
          }));
      }
    }
    #endregion

    #region ShowChartFromFile
    private RelayCommand showChartFromFileCommand;
    public RelayCommand ShowChartFromFileCommand
    {
      get
      {
        return showChartFromFileCommand ??
          (showChartFromFileCommand = new RelayCommand(obj =>
          {
            ShowChartFromFileNew();
          }));
      }
    }
    #endregion

    #region ShowChartFromFileSecond
    private RelayCommand showChartFromFileSecondCommand;
    public RelayCommand ShowChartFromFileSecondCommand
    {
      get
      {
        return showChartFromFileSecondCommand ??
          (showChartFromFileSecondCommand = new RelayCommand(obj =>
          {
            ShowChartFromFileNewSecond();
          }));
      }
    }
    #endregion

    #region ClearParametervalue
    private RelayCommand clearParameterOneCommand;
    public RelayCommand ClearParameterOneCommand
    {
      get
      {
        return clearParameterOneCommand ??
          (clearParameterOneCommand = new RelayCommand(obj =>
          {
            ClearParameterOne();
          }));
      }
    }
    #endregion

    #region ClearParameterTwo
    private RelayCommand clearParameterTwoCommand;
    public RelayCommand ClearParameterTwoCommand
    {
      get
      {
        return clearParameterTwoCommand ??
          (clearParameterTwoCommand = new RelayCommand(obj =>
          {
            ClearParameterTwo();
          }));
      }
    }
    #endregion

    #region ClearParameterThree
    private RelayCommand clearParameterThreeCommand;
    public RelayCommand ClearParameterThreeCommand
    {
      get
      {
        return clearParameterThreeCommand ??
          (clearParameterThreeCommand = new RelayCommand(obj =>
          {
            ClearParameterThree();
          }));
      }
    }
    #endregion

    #region ClearParameterFour
    private RelayCommand clearParameterFourCommand;
    public RelayCommand ClearParameterFourCommand
    {
      get
      {
        return clearParameterFourCommand ??
          (clearParameterFourCommand = new RelayCommand(obj =>
          {
            ClearParameterFour();
          }));
      }
    }
    #endregion

    #region ClearParameterFive
    private RelayCommand clearParameterFiveCommand;
    public RelayCommand ClearParameterFiveCommand
    {
      get
      {
        return clearParameterFiveCommand ??
          (clearParameterFiveCommand = new RelayCommand(obj =>
          {
            ClearParameterFive();
          }));
      }
    }
    #endregion

    #region ClearParameterSix
    private RelayCommand clearParameterSixCommand;
    public RelayCommand ClearParameterSixCommand
    {
      get
      {
        return clearParameterSixCommand ??
          (clearParameterSixCommand = new RelayCommand(obj =>
          {
            ClearParameterSix();
          }));
      }
    }
    #endregion

    #region ChangeGridOptionsFirst
    /// <summary>
    /// Any non-zero thickness turns the grid off; only 0 turns it on, at thickness 1.
    /// ChangeGridOptionsSecond does the same for the second chart.
    /// </summary>
    public void ChangeGridOptionsFirst()
    {
      if (GridThicknessFirst == 0)
        GridThicknessFirst = 1;
      else
        GridThicknessFirst = 0;
    }
    #endregion

    #region ChangeGridOptionsSecond
    public void ChangeGridOptionsSecond()
    {
      if (GridThicknessSecond == 0)
        GridThicknessSecond = 1;
      else
        GridThicknessSecond = 0;
    }
    #endregion

    #region ClearParameterOne
    /// <summary>
    /// Setting the slot to null leaves it at column 0 on the next load, so its series comes out
    /// empty. The other five clear methods do the same for their slots.
    /// </summary>
    private void ClearParameterOne()
    {
      SelectedParameterForFileTracing = null;
    }
    #endregion

    #region ClearParameterTwo
    private void ClearParameterTwo()
    {
      SelectedParameterForFileTracing1 = null;
    }
    #endregion

    #region ClearParameterThree
    private void ClearParameterThree()
    {
      SelectedParameterForFileTracing2 = null;
    }
    #endregion

    #region ClearParameterFour
    private void ClearParameterFour()
    {
      SelectedParameterForFileTracing3 = null;
    }
    #endregion

    #region ClearParameterFive
    private void ClearParameterFive()
    {
      SelectedParameterForFileTracing4 = null;
    }
    #endregion

    #region ClearParameterSix
    private void ClearParameterSix()
    {
      SelectedParameterForFileTracing5 = null;
    }
    #endregion

    #endregion
    #region  Values for charts
    /// <summary>
    /// First point of the first series on the first file chart. TraceDataFromFileNew sets it only
    /// when that series has points, so otherwise it keeps its previous value.
    /// </summary>
    private DataPoint minValueForFile;
    public DataPoint MinValueForFile
    {
      get => minValueForFile;
      set => Set(ref minValueForFile, value);
    }

    private DataPoint minValueForFileSecond;
    public DataPoint MinValueForFileSecond
    {
      get => minValueForFileSecond;
      set => Set(ref minValueForFileSecond, value);
    }

    #region ShowChartFromFile
    /// <summary>
    /// Reads the first CSV file on a thread-pool task and plots up to three selected columns. Each
    /// selected name is resolved against the header; a name found twice takes the last match, and
    /// an unmatched or empty slot stays at column 0. Column 0 holds the timestamp, so a key of 0
    /// gives an empty series. Any error ends in a single message box.
    /// </summary>
    public void ShowChartFromFileNew()
    {
      int parameterIndex = 0;
      int parameterIndexSecond = 0;
      int parameterIndexThird = 0;

      Task.Run(() =>
      {
        try
        {
          // Uses Encoding.Default, the same encoding OpenFileForTracing used to read the header it
          // offered.
          using (StreamReader r = new StreamReader(DataSetFileName, Encoding.Default))
          {
            string[] header = r.ReadLine().Split(';');
            
            for (int i = 0; i < header.Length; i++)
            {
              if (SelectedParameterForFileTracing == header[i] && SelectedParameterForFileTracing != null)
              {
                parameterIndex = i;
              }

              if (SelectedParameterForFileTracing1 == header[i] && SelectedParameterForFileTracing1 != null)
              {
                parameterIndexSecond = i;
              }
              if (SelectedParameterForFileTracing2 == header[i] && SelectedParameterForFileTracing2 != null)
              {
                parameterIndexThird = i;
              }
            }
          }

          var allLines = File.ReadLines(DataSetFileName, Encoding.Default);
          // Drops the header row. Every remaining row must split into more fields than the largest
          // selected column index.
          var lines = allLines.Where((val, idx) => idx != 0).ToArray();
          
          /* 
             Ключ - это номер параметра по которому проводить отрисовку
             Значение - это набор данных для отрисовки
          */
          List<(int Key, List<DataPoint> Value)> points = new List<(int Key, List<DataPoint> Value)>();
          
          List<MeasureModel> measurements = new List<MeasureModel>();
          List<DataPoint> P1 = new List<DataPoint>();
          List<DataPoint> P2 = new List<DataPoint>();
          List<DataPoint> P3 = new List<DataPoint>();

          // The two-entry list is used when the second and third selections both resolved to
          // column 0. The else-if repeats the same condition, so it never adds a case. A column
          // chosen in two slots, or two empty slots, still give one entry each, so every slot keeps
          // its own series.
          if (parameterIndexSecond == parameterIndexThird && parameterIndexSecond == 0)
            points = new List<(int Key, List<DataPoint> Value)>
            {
              (parameterIndex, P1),
              (parameterIndexThird, P3),
            };
          else if (parameterIndexSecond == parameterIndexThird && parameterIndexThird == 0)
            points = new List<(int Key, List<DataPoint> Value)>
            {
              (parameterIndex, P1),
              (parameterIndexThird, P3),
            };
          else
            points = new List<(int Key, List<DataPoint> Value)>
            {
              (parameterIndex, P1),
              (parameterIndexSecond, P2),
              (parameterIndexThird, P3),
            };
          
          foreach (var item in points)
          {
            int validIndex = 0;
            // Key 0 means no column was resolved for this slot, so its list is left empty.
            if (item.Key != 0)
            {
              foreach (string line in lines)
              {
                string[] values = line.Split(';');
                try
                {
                  item.Value.Add(new DataPoint(DateTimeAxis.ToDouble(DateTime.ParseExact(values[0], "dd.MM.yyyy HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)), Convert.ToDouble(values[item.Key])));
                  validIndex++;
                }
                catch (Exception)
                {
                  // Minute-only timestamps are the fallback. A row is added only when its time is
                  // later than the previous point, so two rows stamped with the same minute give
                  // one point. If this format also fails, or the value is not a number, the
                  // exception ends the whole load in the outer catch.
                  double time = DateTimeAxis.ToDouble(DateTime.ParseExact(values[0], "dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                  if (validIndex != 0)
                  {
                    if (time != item.Value[validIndex - 1].X && time > item.Value[validIndex - 1].X)
                    {
                      item.Value.Add(new DataPoint(time, Convert.ToDouble(values[item.Key])));
                      validIndex++;
                    }
                  }
                  else
                  {
                    item.Value.Add(new DataPoint(time, Convert.ToDouble(values[item.Key])));
                    validIndex++;
                  }
                }
              }
            }
          }
          // The list's order is relied on downstream: the first entry is shown as the first series,
          // the second as the second, and so on.
          TraceDataFromFileNew(measurements, points);
        }
        catch (Exception)
        {
          MessageBox.Show("Ошибка чтения данных с файла. Проверьте целостность данных и повторите попытку.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
      });
    }
        
    /// <summary>
    /// Same procedure as ShowChartFromFileNew, but for the second file and slots 3 to 5. The result
    /// goes to DataPointsFour, DataPointsFive and DataPointsSix.
    /// </summary>
    public void ShowChartFromFileNewSecond()
    {
      int parameterIndex = 0;
      int parameterIndexSecond = 0;
      int parameterIndexThird = 0;

      Task.Run(() =>
      {
        try
        {
          using (StreamReader r = new StreamReader(DataSetFileNameSecond, Encoding.Default))
          {
            string[] header = r.ReadLine().Split(';');
            
            for (int i = 0; i < header.Length; i++)
            {
              if (SelectedParameterForFileTracing3 == header[i] && SelectedParameterForFileTracing3 != null)
              {
                parameterIndex = i;
              }

              if (SelectedParameterForFileTracing4 == header[i] && SelectedParameterForFileTracing4 != null)
              {
                parameterIndexSecond = i;
              }
              if (SelectedParameterForFileTracing5 == header[i] && SelectedParameterForFileTracing5 != null)
              {
                parameterIndexThird = i;
              }
            }
          }

          var allLines = File.ReadLines(DataSetFileNameSecond, Encoding.Default);
          var lines = allLines.Where((val, idx) => idx != 0).ToArray();
          
          /* 
             Ключ - это номер параметра по которому проводить отрисовку
             Значение - это набор данных для отрисовки
          */
          List<(int Key, List<DataPoint> Value)> points = new List<(int Key, List<DataPoint> Value)>();
          
          List<MeasureModel> measurements = new List<MeasureModel>();
          List<DataPoint> P1 = new List<DataPoint>();
          List<DataPoint> P2 = new List<DataPoint>();
          List<DataPoint> P3 = new List<DataPoint>();

          // These are the same branches as for the first file.
          if (parameterIndexSecond == parameterIndexThird && parameterIndexSecond == 0)
            points = new List<(int Key, List<DataPoint> Value)>
            {
              (parameterIndex, P1),
              (parameterIndexThird, P3),
            };
          else if (parameterIndexSecond == parameterIndexThird && parameterIndexThird == 0)
            points = new List<(int Key, List<DataPoint> Value)>
            {
              (parameterIndex, P1),
              (parameterIndexThird, P3),
            };
          else
            points = new List<(int Key, List<DataPoint> Value)>
            {
              (parameterIndex, P1),
              (parameterIndexSecond, P2),
              (parameterIndexThird, P3),
            };

          foreach (var item in points)
          {
            int validIndex = 0;
            if (item.Key != 0)
            {
              foreach (string line in lines)
              {
                string[] values = line.Split(';');
                try
                {
                  item.Value.Add(new DataPoint(DateTimeAxis.ToDouble(DateTime.ParseExact(values[0], "dd.MM.yyyy HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)), Convert.ToDouble(values[item.Key])));
                  validIndex++;
                }
                catch (Exception)
                {
                  double time = DateTimeAxis.ToDouble(DateTime.ParseExact(values[0], "dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                  if (validIndex != 0)
                  {
                    if (time != item.Value[validIndex - 1].X && time > item.Value[validIndex - 1].X)
                    {
                      item.Value.Add(new DataPoint(time, Convert.ToDouble(values[item.Key])));
                      validIndex++;
                    }
                  }
                  else
                  {
                    item.Value.Add(new DataPoint(time, Convert.ToDouble(values[item.Key])));
                    validIndex++;
                  }
                }
              }
            }
          }
          TraceDataFromFileNewSecond(measurements, points);
        }
        catch (Exception)
        {
          MessageBox.Show("Ошибка чтения данных с файла. Проверьте целостность данных и повторите попытку.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
      });
    }
    #endregion

    private IEnumerable<DataPoint> dataPoints { get; set; }
    /// <summary>
    /// Series of the first file chart. Each setter raises a change under its own name, and the
    /// loaders assign the built lists directly rather than copies.
    /// </summary>
    public IEnumerable<DataPoint> DataPoints
    {
      get
      {
        return dataPoints;
      }
      set
      {
        dataPoints = value;

        OnPropertyChanged("DataPoints");
      }
    }

    private IEnumerable<DataPoint> dataPointsSecond { get; set; }
    public IEnumerable<DataPoint> DataPointsSecond
    {
      get
      {
        return dataPointsSecond;
      }
      set
      {
        dataPointsSecond = value;

        OnPropertyChanged("DataPointsSecond");
      }
    }

    private IEnumerable<DataPoint> dataPointsThird { get; set; }
    public IEnumerable<DataPoint> DataPointsThird
    {
      get
      {
        return dataPointsThird;
      }
      set
      {
        dataPointsThird = value;

        OnPropertyChanged("DataPointsThird");
      }
    }
    
    private IEnumerable<DataPoint> dataPointsFour { get; set; }
    public IEnumerable<DataPoint> DataPointsFour
    {
      get
      {
        return dataPointsFour;
      }
      set
      {
        dataPointsFour = value;

        OnPropertyChanged("DataPointsFour");
      }
    }

    private IEnumerable<DataPoint> dataPointsFive { get; set; }
    public IEnumerable<DataPoint> DataPointsFive
    {
      get
      {
        return dataPointsFive;
      }
      set
      {
        dataPointsFive = value;

        OnPropertyChanged("DataPointsFive");
      }
    }

    private IEnumerable<DataPoint> dataPointsSix { get; set; }
    public IEnumerable<DataPoint> DataPointsSix
    {
      get
      {
        return dataPointsSix;
      }
      set
      {
        dataPointsSix = value;

        OnPropertyChanged("DataPointsSix");
      }
    }
    
    private ObservableCollection<DataPoint> dataPointsTranslation { get; set; }
    /// <summary>
    /// The live trace series. Its setter announces the name DataPoints, so the trace loop announces
    /// DataPointsTranslation itself through OnPropertyChanged2.
    /// </summary>
    public ObservableCollection<DataPoint> DataPointsTranslation
    {
      get
      {
        return dataPointsTranslation;
      }
      set
      {
        dataPointsTranslation = value;

        OnPropertyChanged("DataPoints");
      }
    }

    /// <summary>
    /// Blanks all three series before filling them, so a slot that now yields no points shows empty
    /// instead of keeping its earlier data.
    /// </summary>
    public void TraceDataFromFileNew(List<MeasureModel> data, List<(int Key, List<DataPoint> Value)> points)
    {
      DataPoints = Enumerable.Empty<DataPoint>();
      DataPointsSecond = Enumerable.Empty<DataPoint>();
      DataPointsThird = Enumerable.Empty<DataPoint>();

      // The first point of the first series is read only when that series has one.
      if (points[0].Value.Count != 0)
      {
        MinValueForFile = points[0].Value[0];
        DataPoints = points[0].Value;
      }
      // points[1] always exists, because every points list built by the callers has at least two
      // entries.
      if (points[1].Value.Count != 0)
          DataPointsSecond = points[1].Value;

      if (points.Count == 3)
        if (points[2].Value.Count != 0)
          DataPointsThird = points[2].Value;
        
    }
    /// <summary>
    /// Counterpart for the second file chart, filling DataPointsFour to DataPointsSix and
    /// MinValueForFileSecond.
    /// </summary>
    public void TraceDataFromFileNewSecond(List<MeasureModel> data, List<(int Key, List<DataPoint> Value)> points)
    {
      DataPointsFour = Enumerable.Empty<DataPoint>();
      DataPointsFive = Enumerable.Empty<DataPoint>();
      DataPointsSix = Enumerable.Empty<DataPoint>();

      // This has the same order dependency as the primary chart's loader.
      if (points[0].Value.Count != 0)
      {
        MinValueForFileSecond = points[0].Value[0];
        DataPointsFour = points[0].Value;
      }
      if (points[1].Value.Count != 0)
          DataPointsFive = points[1].Value;

      if (points.Count == 3)
        if (points[2].Value.Count != 0)
          DataPointsSix = points[2].Value;
        
    }
    #endregion
    #region OpenFileForTracing
    /// <summary>
    /// Empties the offered names before showing the dialog, so a cancelled pick leaves the list
    /// empty. Only the header row is read. The first field equal to date/time is dropped from the
    /// names.
    /// </summary>
    public void OpenFileForTracingSecond()
    {
      try
      {
        DeviceParametersForFileTracingSecond.Clear();

        OpenFileDialog open = new OpenFileDialog();
        open.FileName = "";
        open.Filter = "CSV Files (*.csv)|*.csv";
        if (open.ShowDialog() == true)
        {
          DataSetFileNameSecond = open.FileName;
          DataSetFileNameRealSecond = open.SafeFileName;

          using (StreamReader r = new StreamReader(DataSetFileNameSecond, Encoding.Default))
          {
            string[] splittedLine = r.ReadLine().Split(';');
            // IndexOf returns -1 when no date/time column exists, and no index equals -1, so then
            // every field is kept.
            int dateTimeIndex = Array.IndexOf(splittedLine, "date/time");
            splittedLine = splittedLine.Where((val, idx) => idx != dateTimeIndex).ToArray();
            foreach (var item in splittedLine)
            {
              DeviceParametersForFileTracingSecond.Add(item);
            }
          }
        }
      }
      catch (Exception)
      {
        MessageBox.Show("Произошла ошибка при открытии файла. Проверьте правильноть выбора и попробуйте снова!", "Ошибка открытия файла", MessageBoxButton.OK);
      }
    }
    /// <summary>
    /// Same as OpenFileForTracingSecond, for the first file and its name list. An empty file makes
    /// ReadLine return null, and the split then throws into the catch.
    /// </summary>
    public void OpenFileForTracing()
    {
      try
      {
        DeviceParametersForFileTracing.Clear();

        OpenFileDialog open = new OpenFileDialog();
        open.FileName = "";
        open.Filter = "CSV Files (*.csv)|*.csv";
        if (open.ShowDialog() == true)
        {
          DataSetFileName = open.FileName;
          DataSetFileNameReal = open.SafeFileName;

          using (StreamReader r = new StreamReader(DataSetFileName, Encoding.Default))
          {
            string[] splittedLine = r.ReadLine().Split(';');
            int dateTimeIndex = Array.IndexOf(splittedLine, "date/time");
            splittedLine = splittedLine.Where((val, idx) => idx != dateTimeIndex).ToArray();
            foreach (var item in splittedLine)
            {
              DeviceParametersForFileTracing.Add(item);
            }
          }
        }
      }
      catch (Exception)
      {
        MessageBox.Show("Произошла ошибка при открытии файла. Проверьте правильноть выбора и попробуйте снова!", "Ошибка открытия файла", MessageBoxButton.OK);
      }
    }
    /// <summary>
    /// Flips SelectUiForFile between true and false.
    /// </summary>
    public void SwitchToTracingFromFile()
    {
      if (!SelectUiForFile)
      {
        SelectUiForFile = true;
      }
      else if (SelectUiForFile)
      {
        SelectUiForFile = false;
      }
    }
    #endregion
    #region CollectDataCommand
    private string collectDataButtonHeader = "_Начать сбор данных";
    public string CollectDataButtonHeader
    {
      get => collectDataButtonHeader;
      set => Set(ref collectDataButtonHeader, value);
    }

    /// <summary>
    /// Runs on every property change of any wired device, not only on status changes. It sets
    /// isDataCollecting to true when any device is not Disconnected and sets the menu text to
    /// match. For example, one device Connecting and one Disconnected still counts as collecting.
    /// </summary>
    private void deviceConnectionStatusChanged(object sender, System.EventArgs e)
    {
      bool isSomeDeviceConnectingOrConnected = false;
      for (int i = 0; i < DeviceCollection.devices.Count; i++)
      {
        if (DeviceCollection.devices[i].connectionStatus != ModBusDeviceConnectionStatuses.Disconnected)
        {
          isSomeDeviceConnectingOrConnected = true;
        }
      }
      isDataCollecting = isSomeDeviceConnectingOrConnected;
      CollectDataButtonHeader = !isDataCollecting ? "_Начать сбор данных" :
      "_Завершить сбор данных";
    }
    #endregion
    /// <summary>
    /// Logs the device's last error text followed by its name.
    /// </summary>
    private void deviceErrorChanged(object sender, System.EventArgs e)
    {
      LogToLogPanel(((ModBusDevice)sender).LastErrorText + " " + ((ModBusDevice)sender).name);
    }
    #region ChangeDeviceStatus
    private RelayCommand changeDeviceStatusCommand;
    public RelayCommand ChangeDeviceStatusCommand
    {
      get
      {
        return changeDeviceStatusCommand ??
          (changeDeviceStatusCommand = new RelayCommand(obj =>
          {
            btnChangeDeviceStatus_Click();
          }));
      }
    }
    #endregion
    #region DateTimeFormatter
    private Func<double, string> dateTimeFormatter;
    public Func<double, string> DateTimeFormatter
    {
      get => dateTimeFormatter;
      set => Set(ref dateTimeFormatter, value);
    }
    #endregion
    #region DateTimeFormatterFile
    private Func<double, string> dateTimeFormatterFile;
    public Func<double, string> DateTimeFormatterFile
    {
      get => dateTimeFormatterFile;
      set => Set(ref dateTimeFormatterFile, value);
    }
    #endregion
    #region SelectedDevice
    private string _selectedDevice;
    public string SelectedDevice
    {
      get => _selectedDevice;
      set => Set(ref _selectedDevice, value);
    }
    #endregion
    #region SelectedDeltaMeasure
    /// <summary>
    /// Interval label for the live trace. The loop reads it on every tick, so a change applies from
    /// the next sleep.
    /// </summary>
    public string SelectedDeltaMeasure
    {
      get => _selectedDeltaMeasure;
      set => Set(ref _selectedDeltaMeasure, value);
    }
    #endregion
    #region SelectedParameter
    private string _selectedParameter;
    public string SelectedParameter
    {
      get => _selectedParameter;
      set => Set(ref _selectedParameter, value);
    }
    #endregion
    #region LabelOnChart
    private string _labelOnChart;
    public string LabelOnChart
    {
      get => _labelOnChart;
      set => Set(ref _labelOnChart, value);
    }
    #endregion
    #region TraceTranslation
    public bool IsTraceActive
    {
      get => isTraceActive;
      set => Set(ref isTraceActive, value);
    }

    private int _trend;
    private DataPoint minValueForTranslation;
  
    public DataPoint MinValueForTranslation
    {
      get => minValueForTranslation;
      set => Set(ref minValueForTranslation, value);
    }

    /// <summary>
    /// Plots SelectedParameter of SelectedDevice live. Every interval it appends the parameter's
    /// current value stamped with local time and keeps about an hour of points. ShowChart calls it
    /// on a thread-pool thread. A missing device shows a message and returns; a missing parameter
    /// throws and ends in the error box.
    /// </summary>
    private async void TraceDataOnChartNew()
    {
      try
      {
        DataPointsTranslation = new ObservableCollection<DataPoint>();
        ModBusDevice targetDevice = new ModBusDevice();

        foreach (var device in DeviceCollection.devices)
        {
          // When several devices share the name, the last one in the list is used.
          if (device.name == SelectedDevice)
            targetDevice = device;
        }

        if (targetDevice.name == null)
        {
          MessageBox.Show("Не найдено устройство! Повторите попытку.", "Ошибка!");
          return;
        }
        
        // tracePoints is the collection that actually accumulates points. DataPointsTranslation is
        // repointed at it on every tick, so the empty collection created above is discarded after
        // the first sample.
        ObservableCollection<DataPoint> tracePoints = new ObservableCollection<DataPoint>();
        ModBusParameter tracableData = targetDevice.parameters.Find(x => x.name == SelectedParameter);
        LabelOnChart = tracableData.name;
        // Anchors the chart at the parameter's current value. stringValue must parse as a number
        // in the current culture.
        MinValueForTranslation = new DataPoint(DateTimeAxis.ToDouble(DateTime.Now), Convert.ToDouble(tracableData.stringValue));

        await Task.Run(() =>
        {
          // Each start takes a new number, so an older loop ends when it wakes from its sleep.
          int number = Interlocked.Increment(ref traceNumber);
          /// Проверка что уже запущен трансляция и перезапуск
          if (IsTraceActive)
          {
            // Restart path: the keep-running flag is lowered, the shown points are cleared, and
            // the flag is raised again after two seconds. The older loop also ends through its
            // stale number.
            IsChartCollectingRequired = false;
            DataPointsTranslation.Clear();
            Thread.Sleep(2000);
            IsChartCollectingRequired = true;
          }

          // The loop has two exit conditions: the keep-running flag, and the generation number
          // that a later start replaces.
          while (IsChartCollectingRequired && number == traceNumber)
          {
            IsTraceActive = true;
            DateTime time = DateTime.Now;
            
            try
            {
              Application.Current.Dispatcher.Invoke(() =>
              {
                // tracePoints is changed only inside Invoke on the UI thread, so the bound view
                // never sees it change from another thread.
                tracePoints.Add(new DataPoint(DateTimeAxis.ToDouble(time), Convert.ToDouble(tracableData.stringValue)));
                DataPointsTranslation = tracePoints;

                OnPropertyChanged2("DataPointsTranslation");
              });
            }
            /// Вызывается когда сбор данных был прерван и очищен список данных
            catch (Exception)
            {
            }

            if (!IsChartCollectingRequired)
              Application.Current.Dispatcher.Invoke(() =>
              {
                DataPointsTranslation.Clear();
              });
            
            // Sleeps one interval: 5,000 ms for the 5-second label and 300,000 ms for the 5-minute
            // label.
            Thread.Sleep(DeltaValues[SelectedDeltaMeasure] * 1000);

            // With 5 s the limit is 3600 / 5 = 720, so once 721 points exist the oldest is
            // removed, one per tick, which keeps about an hour. With 300 s the limit is 12.
            if (DataPointsTranslation.Count > 3600 / DeltaValues[SelectedDeltaMeasure])
              Application.Current.Dispatcher.Invoke(() =>
              {
                DataPointsTranslation.RemoveAt(0);
              });
          }
          IsTraceActive = false;
        });
      }
      catch (Exception)
      {
        MessageBox.Show("Произошла ошибка при создании графика трансляции!", "Ошибка");
      }
    }

    #endregion

    #region getDevicesInfo
    private RelayCommand getDevicesInfoCommand;
    public RelayCommand GetDevicesInfoCommand
    {
      get
      {
        return getDevicesInfoCommand ??
          (getDevicesInfoCommand = new RelayCommand(obj =>
          {
            GetDevicesInformation();
          }));
      }
    }
    #endregion
    #region getParametersInfo
    private RelayCommand getParametersInfoCommand;
    public RelayCommand GetParametersInfoCommand
    {
      get
      {
        return getParametersInfoCommand ??
          (getParametersInfoCommand = new RelayCommand(obj =>
          {
            GetParametersInformation();
          }));
      }
    }
    #endregion
    /// <summary>
    /// Lists the parameter names of the first device named SelectedDevice, each name once, on the
    /// UI thread.
    /// </summary>
    public void GetParametersInformation()
    {
      Application.Current.Dispatcher.Invoke(() =>
      {
        DeviceParameters.Clear();
        // If no device has the selected name, the list stays empty.
        var device = DeviceCollection.devices.FirstOrDefault(x => x.name == SelectedDevice);

        if (device == null)
          return;
        foreach (var item in device.parameters)
        {
          if (!DeviceParameters.Contains(item.name))
          {
            DeviceParameters.Add(item.name);
          }
        }
      });
    }
    /// <summary>
    /// Refills both lists on the UI thread. Each device name is listed once; only the first device
    /// with a given name adds its parameter names, and those are added even when another device
    /// already supplied the same name.
    /// </summary>
    public void GetDevicesInformation()
    {
      Application.Current.Dispatcher.Invoke(() =>
      {
        DeviceNames.Clear();
        DeviceParameters.Clear();

        foreach (var item in DeviceCollection.devices)
        {
          if (!DeviceNames.Contains(item.name))
          {
            DeviceNames.Add(item.name);
            foreach (var parameter in item.parameters)
            {
              DeviceParameters.Add(parameter.name);
            }
          }
        }
      });
    }

    
    /// <summary>
    /// Sets a window from one hour before now to one second after, in ticks: one second is
    /// 10,000,000 ticks and one hour is 36,000,000,000.
    /// </summary>
    private void SetAxisLimits(DateTime now)
    {
      AxisMax = now.Ticks + TimeSpan.FromSeconds(1).Ticks;
      AxisMin = now.Ticks - TimeSpan.FromHours(1).Ticks;
    }
    /// <summary>
    /// Picks a Y band around the value. 0 gives −1 to 1; above 1 the band is ±40 %, so 50 gives 30
    /// to 70; below 1 it is ±200 %, so 0.5 gives −0.5 to 1.5. Exactly 1 matches no branch and
    /// leaves the limits unchanged.
    /// </summary>
    private void SetAxisLimitsY(double value)
    {
      if (value == 0)
      {
        AxisMaxY = 1;
        AxisMinY = -1;
      }
      else if (value > 1)
      {
        AxisMaxY = value + (value / 100) * 40;
        AxisMinY = value - (value / 100) * 40;
      }
      else if (value < 1)
      {
        AxisMaxY = value + (value / 100) * 200;
        AxisMinY = value - (value / 100) * 200;
      }
    }


    #region RefreshPortsCommand
    /// <summary>
    /// Works only while polling is stopped. It re-reads the serial ports and gives each device the
    /// fresh list, keeping its saved port when that port is still present. It returns true on
    /// success, and false when collecting or when an error was shown.
    /// </summary>
    public bool RefreshPorts()
    {
      if (!isDataCollecting)
      {
        try
        {
          ObservableCollection<string> ports = new ObservableCollection<string>(ComPortCommunication.getPorts());

          foreach (ModBusDevice item in DeviceCollection.devices)
          {
            string portName = "";
            if (ports.Contains(item.comPortName))
            {
              portName = item.comPortName;

            }
            // The device's list is refilled in place rather than replaced.
            item.activeComPorts.Clear();
            foreach (string port in ports)
            {
              item.activeComPorts.Add(port);
            }
            if (portName != "")
            {
              item.comPortName = portName;
            }
            else
            {
              // If the device's saved port is not present, the device falls back to the first
              // detected port. With no ports at all this throws, and the catch reports the refresh error.
              item.comPortName = item.activeComPorts[0];
            }
            item.SelectedPortIndex = 1;

          }
          return true;
        }
        catch (Exception exp)
        {
          MessageBox.Show("Ошибка обновления портов." + exp.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
          return false;
        }
      }
      else
        return false;

    }
    /// <summary>
    /// Queues RefreshPorts on the UI dispatcher at Background priority and waits for it to run. Its
    /// result is discarded.
    /// </summary>
    public async void SetComPort()
    {
      await System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => RefreshPorts()));

    }
    #endregion

    #region btnChangeDeviceStatus_Click
    /// <summary>
    /// Toggles one device, the row at SelectedDgIndex, and leaves the others as they are. It then
    /// rebuilds the dashboard from the devices that are connected.
    /// </summary>
    private void btnChangeDeviceStatus_Click()
    {
      try
      {
        ModBusDevice device = DeviceCollection.devices[SelectedDgIndex];
        if (device.connectionStatus == ModBusDeviceConnectionStatuses.Disconnected)
        {
          device.Connect(DeviceCollection, ConfigForReport);
          showWidgets();
          LogToLogPanel("Начат сбор данных (" + device.name + ").");
        }
        else
        {
          device.disconnect(true);
          showWidgets();
          LogToLogPanel("Сбор данных завершен (" + device.name + ").");
        }
      }
      catch
      {
        MessageBox.Show("Произошла ошибка при смене статуса устройства", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
    }
    #endregion


    #region TestCommand
    private RelayCommand testCommand;
    public RelayCommand TestCommand
    {
      get
      {
        return testCommand ??
          (testCommand = new RelayCommand(obj =>
          {
            TestConnect();
          }));
      }
    }
    public void TestConnect()
    {
      
    }
    #endregion
    #region ReportSettings
    private RelayCommand hideReportSettings;
    public RelayCommand HideReportSettings
    {
      get
      {
        return hideReportSettings ??
          (hideReportSettings = new RelayCommand(obj =>
          {
            ChangeVisibility();

          }));
      }
    }
    private bool hideReport = true;
    public bool HideReport
    {
      get => hideReport;
      set => Set(ref hideReport, value);
    }
    /// <summary>
    /// Flips HideReport between true and false.
    /// </summary>
    public void ChangeVisibility()
    {
      if (!HideReport)
      {
        HideReport = true;
      }
      else if (HideReport)
      {
        HideReport = false;
      }
    }
    #endregion

    #region ReportLimits
    private RelayCommand readReportLimitsCommand;
    public RelayCommand ReadReportLimitsCommand
    {
      get
      {
        return readReportLimitsCommand ??
          (readReportLimitsCommand = new RelayCommand(obj =>
          {
            // Only sets ReadLimitsForReport on every device whose name equals the selected report
            // device. With polling stopped, it shows and logs an error instead.
            if (isDataCollecting)
            {
              foreach (var item in DeviceCollection.devices)
              {
                if (item.name == ConfigForReport.SelectedDeviceForReports)
                {
                  item.ReadLimitsForReport = true;
                }
              }
            }
            else
            {
              MessageBox.Show("Не запущен сбор данных. Ошибка чтения пороговых значений с устройства.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
              LogToLogPanel("Не запущен сбор данных. Ошибка чтения пороговых значений с устройства.");
            }

          }));
      }
    }
    private RelayCommand writeReportLimitsCommand;
    public RelayCommand WriteReportLimitsCommand
    {
      get
      {
        return writeReportLimitsCommand ??
          (writeReportLimitsCommand = new RelayCommand(obj =>
          {
            // Same as the read command, but it sets WriteLimitsForReport.
            if (isDataCollecting)
            {
              foreach (var item in DeviceCollection.devices)
              {
                if (item.name == ConfigForReport.SelectedDeviceForReports)
                {
                  item.WriteLimitsForReport = true;
                }
              }
            }
            else
            {
              MessageBox.Show("Не запущен сбор данных. Ошибка записи пороговых значений в устройство.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
              LogToLogPanel("Не запущен сбор данных. Ошибка записи пороговых значений в устройство.");
            }
          }));
      }
    }
    #endregion

    #region ReportInformation
    /// <summary>
    /// Report settings and report data. Connect receives this object, and the xlsx export reads the
    /// collected records from it.
    /// </summary>
    private SMLoggerFree.Data.CommonConfig configForReport = new SMLoggerFree.Data.CommonConfig();
    public SMLoggerFree.Data.CommonConfig ConfigForReport
    {
      get => configForReport;
      set => Set(ref configForReport, value);
    }
    private RelayCommand readReportCommand;
    public RelayCommand ReadReportCommand
    {
      get
      {
        return readReportCommand ??
          (readReportCommand = new RelayCommand(obj =>
          {
            if (isDataCollecting)
              ReadReport();
            else
              LogToLogPanel("Ошибка при попытке получения журнала событий. Получение журнала событий доступно только при запущенном сборе данных.");
          }));
      }
    }
    /// <summary>
    /// Sets IsReportNeeded on each device named like the selected report device; devices sharing
    /// that name are all flagged.
    /// </summary>
    public void ReadReport()
    {
      foreach (var item in DeviceCollection.devices)
      {
        if (item.name == ConfigForReport.SelectedDeviceForReports)
        {
          item.IsReportNeeded = true;
        }
      }
    }
    #endregion

    #region SaveReportToXlsx
    private RelayCommand saveReportCommand;
    public RelayCommand SaveReportCommand
    {
      get
      {
        return saveReportCommand ??
          (saveReportCommand = new RelayCommand(obj =>
          {
            SaveReport();
          }));
      }
    }

    /// <summary>
    /// Asks for an xlsx path and builds the report there. A cancelled dialog writes nothing.
    /// </summary>
    public void SaveReport()
    {
      try
      {
        SaveFileDialog save = new SaveFileDialog();
        save.Filter = "Xlsx Files (*.xlsx)|*.xlsx";
        if (save.ShowDialog() == true)
        {
          CreateXlsxFile(save.FileName);
        }
      }
      catch (Exception)
      {
        MessageBox.Show("Ошибка при создании отчета. Попробуйте еще раз.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
      }
    }
    /// <summary>
    /// Sheets of the workbook being built, recreated on each export. FillSheetsWithData addresses
    /// them by position.
    /// </summary>
    public List<WorkSheet> allSheets;
    /// <summary>
    /// Creates one sheet per entry of ReportTypesList, in that order, fills them and saves. A
    /// failure while filling is reported, but the workbook is still saved with whatever was
    /// written. A save failure, such as the file being open elsewhere, is reported separately.
    /// </summary>
    private void CreateXlsxFile(string path)
    {
      allSheets = new List<WorkSheet>();
      WorkBook workbook = WorkBook.Create(ExcelFileFormat.XLSX);

      foreach (var item in ConfigForReport.ReportTypesList)
      {
        allSheets.Add(workbook.CreateWorkSheet(item));
      }

      try
      {
        FillSheetsWithData();
      }
      catch
      {
        MessageBox.Show("Произошла ошибка при записи файла.");
        LogToLogPanel("Ошибка при записи файла журнала событий.");
      }
      try
      {
        workbook.SaveAs(path);
        LogToLogPanel("Данные о журнале событий выгружены в " + path);

      }
      catch (Exception)
      {
        MessageBox.Show("Произошла ошибка при записи файла. Возможно файл используется другим процессом.");
        LogToLogPanel("Ошибка при выгрузке файла журнала событий.");
      }

    }
    /// <summary>
    /// Writes the first ten records of six report categories to sheets 0 to 5, one row per record
    /// starting at row 1. Columns A and B take the two dates, C to E the three values, so record 0
    /// fills A1 to E1. Each non-empty category needs at least ten records and the workbook at least
    /// six sheets, or the indexer throws and the caller reports it. Empty categories leave their
    /// sheet blank.
    /// </summary>
    private void FillSheetsWithData()
    {
      if (ConfigForReport.OverVoltageData.Count != 0)
      {
        for (int i = 0; i < 10; i++)
        {
          allSheets[0]["A" + (i + 1).ToString()].Value = ConfigForReport.OverVoltageData[i].FirstDate;
          allSheets[0]["B" + (i + 1).ToString()].Value = ConfigForReport.OverVoltageData[i].SecondDate;
          allSheets[0]["C" + (i + 1).ToString()].Value = ConfigForReport.OverVoltageData[i].FirstValue;
          allSheets[0]["D" + (i + 1).ToString()].Value = ConfigForReport.OverVoltageData[i].SecondValue;
          allSheets[0]["E" + (i + 1).ToString()].Value = ConfigForReport.OverVoltageData[i].ThirdValue;
        }
      }


      if (ConfigForReport.LowVoltageData.Count != 0)
      {
        for (int i = 0; i < 10; i++)
        {
          allSheets[1]["A" + (i + 1).ToString()].Value = ConfigForReport.LowVoltageData[i].FirstDate;
          allSheets[1]["B" + (i + 1).ToString()].Value = ConfigForReport.LowVoltageData[i].SecondDate;
          allSheets[1]["C" + (i + 1).ToString()].Value = ConfigForReport.LowVoltageData[i].FirstValue;
          allSheets[1]["D" + (i + 1).ToString()].Value = ConfigForReport.LowVoltageData[i].SecondValue;
          allSheets[1]["E" + (i + 1).ToString()].Value = ConfigForReport.LowVoltageData[i].ThirdValue;
        }
      }


      if (ConfigForReport.OverStrenghtData.Count != 0)
      {
        for (int i = 0; i < 10; i++)
        {
          allSheets[2]["A" + (i + 1).ToString()].Value = ConfigForReport.OverStrenghtData[i].FirstDate;
          allSheets[2]["B" + (i + 1).ToString()].Value = ConfigForReport.OverStrenghtData[i].SecondDate;
          allSheets[2]["C" + (i + 1).ToString()].Value = ConfigForReport.OverStrenghtData[i].FirstValue;
          allSheets[2]["D" + (i + 1).ToString()].Value = ConfigForReport.OverStrenghtData[i].SecondValue;
          allSheets[2]["E" + (i + 1).ToString()].Value = ConfigForReport.OverStrenghtData[i].ThirdValue;        }
      }


      if (ConfigForReport.LowStrenghtData.Count != 0)
      {
        for (int i = 0; i < 10; i++)
        {
          allSheets[3]["A" + (i + 1).ToString()].Value = ConfigForReport.LowStrenghtData[i].FirstDate;
          allSheets[3]["B" + (i + 1).ToString()].Value = ConfigForReport.LowStrenghtData[i].SecondDate;
          allSheets[3]["C" + (i + 1).ToString()].Value = ConfigForReport.LowStrenghtData[i].FirstValue;
          allSheets[3]["D" + (i + 1).ToString()].Value = ConfigForReport.LowStrenghtData[i].SecondValue;
          allSheets[3]["E" + (i + 1).ToString()].Value = ConfigForReport.LowStrenghtData[i].ThirdValue;
        }
      }


      if (ConfigForReport.OverPowerData.Count != 0)
      {
        for (int i = 0; i < 10; i++)
        {
          allSheets[4]["A" + (i + 1).ToString()].Value = ConfigForReport.OverPowerData[i].FirstDate;
          allSheets[4]["B" + (i + 1).ToString()].Value = ConfigForReport.OverPowerData[i].SecondDate;
          allSheets[4]["C" + (i + 1).ToString()].Value = ConfigForReport.OverPowerData[i].FirstValue;
          allSheets[4]["D" + (i + 1).ToString()].Value = ConfigForReport.OverPowerData[i].SecondValue;
          allSheets[4]["E" + (i + 1).ToString()].Value = ConfigForReport.OverPowerData[i].ThirdValue;
        }
      }

      if (ConfigForReport.LowPowerData.Count != 0)
      {
        for (int i = 0; i < 10; i++)
        {
          allSheets[5]["A" + (i + 1).ToString()].Value = ConfigForReport.LowPowerData[i].FirstDate;
          allSheets[5]["B" + (i + 1).ToString()].Value = ConfigForReport.LowPowerData[i].SecondDate;
          allSheets[5]["C" + (i + 1).ToString()].Value = ConfigForReport.LowPowerData[i].FirstValue;
          allSheets[5]["D" + (i + 1).ToString()].Value = ConfigForReport.LowPowerData[i].SecondValue;
          allSheets[5]["E" + (i + 1).ToString()].Value = ConfigForReport.LowPowerData[i].ThirdValue;
        }
      }
    }

    #endregion

    /// <summary>
    /// A time and value pair. The file loaders pass an empty list of these to the trace methods.
    /// </summary>
    public class MeasureModel
    {
      public DateTime Session { get; set; }
      public double Value { get; set; }
    }
  }
}
