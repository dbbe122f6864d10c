/*
 * Holds the desktop side's view of a disk-monitoring service, along with the WPF pieces that
 * display it. ServiceWatch pulls a snapshot of drives, alerts, file-system watch paths and
 * start/stop times through AlarmDiskPipeClient when it is constructed. It later writes commands
 * back over the same pipe and refreshes its drive list in place. The value converters turn drive
 * entries, SMART attributes and alerts into brushes, colors or small controls for bindings, and
 * the two template selectors pick XAML resources by alert type. SortAdorner draws a sort arrow on
 * a GridView column header, using WPFHelper to find the header's text; WPFHelper also offers
 * visual-tree searches and debug output.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using AlarmDiskShared;

namespace AlarmDisk
{
    /// <summary>
    /// Snapshot of service state built by the constructor; Drives is the one collection this class
    /// later refreshes itself, through IgnorePreviouslyLoggedDevice.
    /// </summary>
    public class ServiceWatch
    {
        /// <summary>
        /// Kept as one instance for the object's life. Refreshes clear it and re-add into it
        /// instead of replacing it, so anything bound to Drives sees the change through collection
        /// notifications.
        /// </summary>
        ObservableCollection<SMARTLogEntry> m_devices = new ObservableCollection<SMARTLogEntry>();
        List<Alert> m_driveAlertEntries = new List<Alert>();
        List<FileSysWatchPacket> m_fsysWatchPaths = new List<FileSysWatchPacket>();
        StartStopTimeLists m_startStopTimes = new StartStopTimeLists();
        public ServiceWatch()
        {
            // If the pipe read throws, the exception is swallowed and recv stays null, leaving
            // every collection empty and StartStopTimes a fresh default instance.
            object recv = null;
            try { recv = AlarmDiskPipeClient.Read(WndSrvcCmd.INIT); }
            catch { }
            // A reply of any other type also fails the as-cast, giving the same empty state as a
            // failed read.
            ServiceDataPacket_t recvServiceData = recv as ServiceDataPacket_t;
            if (recvServiceData != null)
            {
                m_devices.Clear();
                foreach (SMARTLogEntry p in recvServiceData.devices)
                {
                    m_devices.Add(p);
                }
                // Alerts from the snapshot go into MainWindow.m_alertWatch, not into
                // m_driveAlertEntries, so this constructor does not fill Alerts.
                MainWindow.m_alertWatch.AddRange(recvServiceData.alerts);
                // Paths and times are taken by reference from the packet rather than copied item
                // by item.
                m_fsysWatchPaths = recvServiceData.fsysPaths;
                m_startStopTimes = recvServiceData.startStopTimes;
            }
        }
        public ObservableCollection<SMARTLogEntry> Drives { get { return m_devices; } }
        public List<Alert> Alerts { get { return m_driveAlertEntries; } }
        public List<FileSysWatchPacket> FileSysWatchPaths { get { return m_fsysWatchPaths; } }
        public StartStopTimeLists StartStopTimes { get { return m_startStopTimes; } }
        /// <summary>
        /// Recounted on every get by scanning Drives; only entries whose Condition is exactly
        /// CONNECTED count.
        /// </summary>
        public int ConnectedDriveCount
        {
            get { int cnt = 0;
                foreach (SMARTLogEntry dev in Drives)
                {
                    if (dev.Condition == DriveCondition.CONNECTED)
                    {
                        cnt++;
                    }
                }
                return cnt;
            }
        }
        /// <summary>
        /// Ignored disconnected drives count here too, so a drive the user chose to ignore still
        /// adds to this total.
        /// </summary>
        public int DisconnectedDriveCount
        {
            get
            {
                int cnt = 0;
                foreach (SMARTLogEntry dev in Drives)
                {
                    if (dev.Condition == DriveCondition.DISCONNECTED || dev.Condition == DriveCondition.DISCONNECTED_BUT_IGNORED)
                    {
                        cnt++;
                    }
                }
                return cnt;
            }
        }
        /// <summary>
        /// Counts any entry whose HasPCCMismatch is true, whatever its Condition.
        /// </summary>
        public int PCCMismatchCount
        {
            get
            {
                int cnt = 0;
                foreach (SMARTLogEntry dev in Drives)
                {
                    if (dev.HasPCCMismatch)
                    {
                        cnt++;
                    }
                }
                return cnt;
            }
        }
        /// <summary>
        /// Sends the device over the pipe and, only when Write reports success, reads the service's
        /// reply list; that reply then replaces the contents of Drives.
        /// </summary>
        public bool IgnorePreviouslyLoggedDevice(DeviceIDInfo device)
        {
            bool retVal = false;
            if (AlarmDiskPipeClient.Write(WndSrvcCmd.IGNORE_DEVICE_BY_NAME, device))
            {
                object drvMaint = AlarmDiskPipeClient.Read(WndSrvcCmd.IGNORE_DEVICE_RESULT);
                // Exact type match; if the write or the read fails or the reply is another type,
                // the current list is kept and false is returned.
                if (drvMaint != null && drvMaint.GetType() == typeof(List<SMARTLogEntry>))
                {
                    List<SMARTLogEntry> recvDevList = (List<SMARTLogEntry>)drvMaint;
                    m_devices.Clear();
                    foreach (SMARTLogEntry p in recvDevList)
                    {
                        m_devices.Add(p);
                    }
                    retVal = true;
                }
            }
            return retVal;
        }
        /// <summary>
        /// Sends the current m_fsysWatchPaths list, so callers edit it through FileSysWatchPaths
        /// first and call this afterwards; the Write result is not passed back.
        /// </summary>
        public void WriteFsysWatchPaths() { AlarmDiskPipeClient.Write(WndSrvcCmd.FILESYS_WATCH_PATHS, m_fsysWatchPaths); }
    }
    /// <summary>
    /// Shared colors set once in the static constructor; the FromArgb arguments are alpha first,
    /// then red, green, blue.
    /// </summary>
    public static class AlarmDiskColors {
        public static Color LightGray { get; private set; }
        public static Color Red { get; private set; }
        public static Color HalfRed { get; private set; }
        public static Color Orange { get; private set; }
        public static Color HalfOrange { get; private set; }
        public static Color Yellow { get; private set; }
        public static Color HalfYellow { get; private set; }
        public static Color Black { get; private set; }
        public static Color White { get; private set; }
        public static Color Shell { get; private set; }
        public static Color Transparent { get; private set; }
        static AlarmDiskColors()
        {
            Red = Color.FromArgb(0xFF, 0xFF, 0, 0);
            // Half variants use a lower alpha than their full variant, so they blend with what
            // lies behind; HalfOrange also uses a different green (0x8c vs 0x74).
            HalfRed = Color.FromArgb(0x8C, 0xFF, 0, 0);
            LightGray = Color.FromArgb(0x7f, 0x28, 0x28, 0x28);
            Orange = Color.FromArgb(0xFF, 0xFF, 0x74, 0);
            HalfOrange = Color.FromArgb(0xb4, 0xff, 0x8c, 0);
            Yellow = Color.FromArgb(0xff, 0xf8, 0xf8, 0);
            HalfYellow = Color.FromArgb(0x8C, 0xf8, 0xf8, 0);
            Black = Color.FromArgb(0xff, 0, 0, 0);
            White = Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF);
            // Alpha 0 makes this fully transparent whatever its RGB values.
            Transparent = Color.FromArgb(0, 0xFF, 0xFF, 0xFF);
            Shell = Color.FromArgb(0x66, 0xaa, 0xaa, 0xFF);
        }
    }
    /// <summary>
    /// Binding converter for a whole SMARTLogEntry. The value must be exactly that type: a subclass
    /// fails the GetType check and gets black.
    /// </summary>
    public class ConditionColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            SolidColorBrush retVal = Brushes.Black;
            if (value != null && value.GetType() == typeof(SMARTLogEntry))
            {
                SMARTLogEntry entry = value as SMARTLogEntry;
                switch (entry.Condition)
                {
                    case DriveCondition.CONNECTED:
                        // PrevPCC 0 is tested before the mismatch check, so such a drive is green
                        // whatever HasPCCMismatch returns.
                        if (entry.PrevPCC == 0)
                        {
                            retVal = Brushes.Green;
                        }
                        else if (entry.HasPCCMismatch)
                        {
                            retVal = Brushes.Red;
                        }
                        else
                        {
                            retVal = Brushes.Black;
                        }
                        break;
                    // Conditions not listed fall through the switch and keep the black default.
                    case DriveCondition.DISCONNECTED:
                        retVal = Brushes.Red;
                        break;
                    case DriveCondition.DISCONNECTED_BUT_IGNORED:
                        retVal = Brushes.Chocolate;
                        break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// One-way only; ConvertBack throws, so bindings using these converters must not push
        /// values back to the source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    /// <summary>
    /// Maps SMARTAttributes.IsOk to a new SolidColorBrush on each call: green for OK and red for
    /// BAD. NOT_AVAIL, any other state, and any value not exactly SMARTAttributes all give black.
    /// </summary>
    public class SMARTColorStatusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            SolidColorBrush retVal = new SolidColorBrush(System.Windows.Media.Colors.Black);
            if (value != null && value.GetType() == typeof(SMARTAttributes))
            {
                SMARTAttributes attribs = (SMARTAttributes)value;
                switch (attribs.IsOk)
                {
                    case SMARTAttributes.SimpleState.OK:
                        retVal = new SolidColorBrush(System.Windows.Media.Colors.Green);
                        break;
                    case SMARTAttributes.SimpleState.NOT_AVAIL:
                        retVal = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        break;
                    case SMARTAttributes.SimpleState.BAD:
                        retVal = new SolidColorBrush(System.Windows.Media.Colors.Red);
                        break;
                    default:
                        retVal = new SolidColorBrush(System.Windows.Media.Colors.Black);
                        break;
                }
            }
            return retVal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    /// <summary>
    /// Returns a new control on each call instead of a plain value: an Ignore button, a text block
    /// showing the ignore time, or an "N/A" text block.
    /// </summary>
    public class DeviceIgnoredConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            TextBlock retVal = new TextBlock();
            if (value != null && value.GetType() == typeof(SMARTLogEntry))
            {
                SMARTLogEntry entry = (SMARTLogEntry)value;
                ConditionColorConverter colorConv = new ConditionColorConverter();
                // Reuses ConditionColorConverter so the text shares the drive's status color; that
                // converter ignores its parameter and culture, so null is passed for both.
                SolidColorBrush tmpColor = (SolidColorBrush)colorConv.Convert(entry, typeof(SMARTLogEntry), null, null);
                retVal.Foreground = tmpColor;
                // Only disconnected drives never ignored (IgnoreDate 0) get the button. A
                // DISCONNECTED entry with a nonzero IgnoreDate falls through to "N/A".
                if (entry.IgnoreDate == 0 && entry.Condition == DriveCondition.DISCONNECTED)
                {
                    Button ignorePrevLogBtn = new Button();
                    ignorePrevLogBtn.Content = "Ignore";
                    // No device is stored on the button here; the main window's handler receives
                    // the button as sender.
                    ignorePrevLogBtn.Click += (System.Windows.Application.Current.MainWindow as MainWindow).ignoreDeviceBtn_Click;
                    return ignorePrevLogBtn;
                }
                else if (entry.Condition == DriveCondition.DISCONNECTED_BUT_IGNORED)
                {
                    try
                    {
                        TextBlock tmpTxtBlk = new TextBlock();
                        tmpTxtBlk.Foreground = tmpColor;
                        // IgnoreDate is read as a DateTime.ToBinary value and shown in the current
                        // culture's long date and time formats, joined by " @ ". If this throws,
                        // the catch falls through to "N/A" in the drive's color.
                        DateTime dtIgnored = DateTime.FromBinary(entry.IgnoreDate);
                        tmpTxtBlk.Text = dtIgnored.ToLongDateString() + " @ " + dtIgnored.ToLongTimeString();
                        return tmpTxtBlk;
                    }
                    catch { }
                }

            }
            retVal.Text = "N/A";
            return retVal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    /// <summary>
    /// Returns a Color, not a Brush, so the binding target must be a Color property. The severity
    /// from Alert.AlertsDictionary picks yellow, orange or red; a null or non-Alert value gives
    /// Transparent, and an unlisted severity gives White.
    /// </summary>
    public class AlertClassColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Alert alt = value as Alert;
            if (alt == null)
            {
                return AlarmDiskColors.Transparent;
            }
            AlertWarning classification = Alert.AlertsDictionary[alt.Type].Warning;
            switch (classification)
            {
                case AlertWarning.Minor:
                    // ConverterParameter is compared as a string. "Half" gives the translucent
                    // variant, "White" or "Black" override the severity color, and any other
                    // string gives the full color; for example, a Moderate alert with "Half"
                    // returns HalfOrange.
                    if (parameter != null)
                    {
                        if ((string)parameter == "Half") return AlarmDiskColors.HalfYellow;
                        if ((string)parameter == "White") return AlarmDiskColors.White;
                        if ((string)parameter == "Black") return AlarmDiskColors.Black;
                    }
                    return AlarmDiskColors.Yellow;
                case AlertWarning.Moderate:
                    if (parameter != null)
                    {
                        if ((string)parameter == "Half") return AlarmDiskColors.HalfOrange;
                        if ((string)parameter == "White") return AlarmDiskColors.White;
                        if ((string)parameter == "Black") return AlarmDiskColors.Black;
                    }
                    return AlarmDiskColors.Orange;
                case AlertWarning.Severe:
                    if (parameter != null)
                    {
                        if ((string)parameter == "Half") return AlarmDiskColors.HalfRed;
                        if ((string)parameter == "White") return AlarmDiskColors.White;
                        if ((string)parameter == "Black") return AlarmDiskColors.Black;
                    }
                    return AlarmDiskColors.Red;
                default:
                    return AlarmDiskColors.White;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    /// <summary>
    /// Picks a XAML resource key by item type and looks it up from the container. Group headers of
    /// a grouped view get their own header template.
    /// </summary>
    public class AcceptedAlertsDTS : System.Windows.Controls.DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            string templateResourceKey = "";

            // Checks run from specific to general, with plain Alert last, so an item that is both
            // a DeviceAlert and an Alert gets the device template.
            if (item is CollectionViewGroup)
            {
                templateResourceKey = "AcceptedAlertHeaderTemplate";
            }
            else if (item is DeviceAlert)
            {
                templateResourceKey = "AcceptedDeviceAlertDataTemplate";
            }
            else if (item is FsysAlert)
            {
                templateResourceKey = "AcceptedFsysAlertDataTemplate";
            }
            else if (item is NoAlert)
            {
                templateResourceKey = "NoAlertDataTemplate";
            }
            else if (item is Alert)
            {
                templateResourceKey = "AcceptedAlertDataTemplate";
            }
            // Items of no listed type return null, leaving WPF to use its default presentation.
            if (templateResourceKey == "")
            {
                return null;
            }
            // FindResource throws when the key is absent, and the cast throws if container is not
            // a FrameworkElement; both cases end in a null template.
            try
            {
                return (DataTemplate)((System.Windows.FrameworkElement)container).FindResource(templateResourceKey);
            }
            catch
            {
                return null;
            }
        }
    }
    /// <summary>
    /// Same lookup as AcceptedAlertsDTS but with the non-accepted keys and no CollectionViewGroup
    /// case, so group items here return null.
    /// </summary>
    public class AlertsDataTemplateSelector : System.Windows.Controls.DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            string templateResourceKey = "";

            if (item is DeviceAlert)
            {
                templateResourceKey = "DeviceAlertDataTemplate";
            }
            else if (item is FsysAlert)
            {
                templateResourceKey = "FsysAlertDataTemplate";
            }
            else if (item is NoAlert)
            {
                templateResourceKey = "NoAlertDataTemplate";
            }
            else if (item is Alert)
            {
                templateResourceKey = "AlertDataTemplate";
            }
            if (templateResourceKey == "")
            {
                return null;
            }
            try
            {
                return (DataTemplate)((System.Windows.FrameworkElement)container).FindResource(templateResourceKey);
            }
            catch
            {
                return null;
            }
        }
    }
    /// <summary>
    /// Draws a small gray up or down arrow at the left edge of a GridView column header to show the
    /// sort direction.
    /// </summary>
    public class SortAdorner : Adorner
    {
        /// <summary>
        /// Width of the header's TextBlock when the adorner was made, truncated to whole units;
        /// stays 0 if no TextBlock is found.
        /// </summary>
        private double textWidth;

        /// <summary>
        /// Both paths fit in a box spanning x 1..7 and y 1..11; each getter parses a new Geometry
        /// on every access.
        /// </summary>
        Geometry _AscImage { get { return Geometry.Parse("M 4,1 7,5 5,5 5,11 3,11 3,5 1,5 4,1"); } }
        Geometry _DescImage { get { return Geometry.Parse("M 4,11 7,7 5,7 5,1 3,1 3,7 1,7 4,11"); } }

        public ListSortDirection Direction { get; private set; }

        public SortAdorner(UIElement adornedElement, ListSortDirection dir)
            : base(adornedElement)
        {
            Direction = dir;
            // adornedElement is expected to be a GridViewColumnHeader. Anything else becomes null,
            // GetChildByType returns null, and textWidth stays 0.
            TextBlock textBlock = WPFHelper.GetChildByType(adornedElement as System.Windows.Controls.GridViewColumnHeader, typeof(TextBlock)) as TextBlock;
            if (textBlock != null)
            {
                textWidth = (int)textBlock.ActualWidth;
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            Size colHdrSize = this.AdornedElement.RenderSize;
            double buttonWidth = colHdrSize.Width - textWidth;
            // The arrow is skipped when less than 22 units remain beside the text. For example, a
            // 90-wide header with 75 of text leaves 15 and draws nothing.
            if (buttonWidth < 22) { return; }
            // Shifts down by half the height minus 6, centering the 1..11 shape. A 24-high header
            // gives an offset of 6, so the arrow spans 7 to 17 around the middle at 12.
            drawingContext.PushTransform(new TranslateTransform(1, AdornedElement.RenderSize.Height / 2 - 6));
            drawingContext.DrawGeometry(Brushes.Gray, null, Direction == ListSortDirection.Ascending ? _AscImage : _DescImage);
            // Pop undoes the PushTransform so later drawing on this context is not shifted.
            drawingContext.Pop();
        }
    }
    public static class WPFHelper
    {
        /// <summary>
        /// Walks up visual parents, starting with element itself, and returns the first whose type
        /// matches exactly; returns null once past the root without a match.
        /// </summary>
        public static DependencyObject GetAncestorByType(DependencyObject element, Type type)
        {
            while ((element != null) && (element.GetType() != type))
            {
                element = System.Windows.Media.VisualTreeHelper.GetParent(element);
            }
            return element;
        }
        /// <summary>
        /// Depth-first search of the visual tree for the first element whose type matches exactly,
        /// starting with element itself; a subclass of type does not match. Each child is tested
        /// and then its subtree searched before moving to the next sibling.
        /// </summary>
        public static DependencyObject GetChildByType(DependencyObject element, Type type)
        {
            if (element == null) { return null; }
            if(element.GetType() != type)
            {
                DependencyObject child = null;
                for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(element); i++)
                {
                    DependencyObject childCandidate = System.Windows.Media.VisualTreeHelper.GetChild(element, i);
                    if (childCandidate.GetType() == type) { return childCandidate; }
                    child = GetChildByType(childCandidate, type);
                    // Stops at the first subtree that yields a match; otherwise child stays null
                    // and the loop goes on to the next sibling.
                    if (child != null) { break; }
                }
                return child;
            }
            return element;
        }
        //***************************************************************
        // DEBUG method to get the control template used by a control
        //***************************************************************
        public static void WriteControlTemplateToEventLog(object t)
        {
            // Only a Control argument is serialized; its template is written as indented XAML into
            // sb.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            System.Xml.XmlWriterSettings xmlSettings = new System.Xml.XmlWriterSettings();
            xmlSettings.Indent = true;
            Control t2 = t as Control;
            if (t2 != null)
            {
                using (System.Xml.XmlWriter xmlWriter = System.Xml.XmlWriter.Create(sb, xmlSettings))
                {
                    System.Windows.Markup.XamlWriter.Save(t2.Template, xmlWriter);
                }
            }
        }
        public static void WriteControlTemplateToFile(Control ctrl)
        {
            // Opens ctrl.Name + "_ControlTemplate.txt" in the working directory in append mode, so
            // repeated calls for the same control add each template after the previous one.
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(System.IO.File.Open(ctrl.Name + "_ControlTemplate.txt", System.IO.FileMode.Append)))
            {
                System.Xml.XmlWriterSettings xmlSettings = new System.Xml.XmlWriterSettings();
                xmlSettings.Indent = true;
                using (System.Xml.XmlWriter xmlWriter = System.Xml.XmlWriter.Create(sw, xmlSettings))
                {
                    System.Windows.Markup.XamlWriter.Save(ctrl.Template, xmlWriter);
                }
            }
        }
        /// <summary>
        /// Shows one message box holding the message of e and of each nested inner exception,
        /// outermost first, each followed by "##"; for example, an outer "A" wrapping "B" shows
        /// "A##B##".
        /// </summary>
        public static void MessageInnerExceptions(Exception e)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(e.Message + "##");
            Exception i = e;
            while ((i = i.InnerException) != null)
            {
                sb.Append(i.Message + "##");
            }
            MessageBox.Show(sb.ToString());
        }
    }
}
