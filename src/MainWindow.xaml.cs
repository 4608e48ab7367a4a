/*
 * Main window: it opens one link at a time (UDP, serial port or TCP), sets how ImageShow stretches
 * images and where FPS saves them. Each open click disables the other two links' buttons until the
 * matching stop method re-enables them. A background thread checks for a newer version, and a
 * window hook rescans serial ports when devices are added or removed.
 */
namespace NORBEFEN
{
	using System;
	using System.Windows.Controls;
	using System.Text.RegularExpressions;
	using System.Windows.Interop;
	using System.Windows.Media;
	using System.Windows;
	using System.Threading;

	public partial class MainWindow : Window
	{
		/// <summary>
		/// Set in the constructor so code outside the window can reach this instance.
		/// </summary>
		public static MainWindow _this;
		/// <summary>
		/// Windows device-change message and its wparam codes for arrival and complete removal,
		/// compared in WndProc.
		/// </summary>
		public const int WM_DEVICECHANGE = 537;
		public const int DBT_DEVICEARRIVAL = 32768;
		public const int DBT_DEVICEREMOVECOMPLETE = 32772;
		private UDPControl UDP = new UDPControl();
		private TCPControl TCP = new TCPControl();
		private SerialPortControl sp = new SerialPortControl();
		public MainWindow()
		{
			InitializeComponent();
			// Exceptions on the UI thread, such as int.Parse on a non-numeric port box, end in a
			// message box here instead of closing the app.
			this.Dispatcher.UnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(this.Dispatcher_UnhandledException);
			_this = this;
			this.Title += UpgradeHelper.VersionNum;
			this.SetUI();
			this.sp.searchAvailableSerialPort();
			// As a background thread the version check never holds the window or the process open.
			Thread upgradeThread = new Thread(this.CheckVersion);
			upgradeThread.IsBackground = true;
			upgradeThread.Start();
		}

		private void CheckVersion()
		{
			// Without a network the check ends silently; the prompt is queued onto the UI
			// dispatcher because this runs on the worker thread.
			if (!UpgradeHelper.CheckNet())
			{
				return;
			}
			bool isUpdate = UpgradeHelper.GetVersion();
			Application.Current.Dispatcher.BeginInvoke(new Action(delegate ()
			{
				if (isUpdate && MessageBox.Show("发现新版本：" + UpgradeHelper.NewVersion + "\r\n\r\n升级内容：" + UpgradeHelper.NewVersionInfo, "更新：", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
				{
					UpgradeHelper.OpenUpdate();
				}
			}));
		}

		private void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			MessageBox.Show(e.Exception.Message + "\nStackTrace:" + e.Exception.StackTrace, "error");
			// Marking the exception handled keeps the application running after the message.
			e.Handled = true;
		}

		private void SetUI()
		{
			// Index 0 is the custom entry that makes the box editable, so SelectedIndex 2 below
			// starts on 921600.
			this.ComboBoxBaudRate.Items.Add("自定义");
			this.ComboBoxBaudRate.Items.Add("1382400");
			this.ComboBoxBaudRate.Items.Add("921600");
			this.ComboBoxBaudRate.Items.Add("460800");
			this.ComboBoxBaudRate.Items.Add("256000");
			this.ComboBoxBaudRate.Items.Add("230400");
			this.ComboBoxBaudRate.Items.Add("128000");
			this.ComboBoxBaudRate.Items.Add("115200");
			this.ComboBoxBaudRate.Items.Add("76800");
			this.ComboBoxBaudRate.Items.Add("57600");
			this.ComboBoxBaudRate.Items.Add("43000");
			this.ComboBoxBaudRate.Items.Add("38400");
			this.ComboBoxBaudRate.Items.Add("19200");
			this.ComboBoxBaudRate.Items.Add("14400");
			this.ComboBoxBaudRate.Items.Add("9600");
			this.ComboBoxBaudRate.Items.Add("4800");
			this.ComboBoxBaudRate.Items.Add("2400");
			this.ComboBoxBaudRate.Items.Add("1200");
			this.ComboBoxBaudRate.SelectedIndex = 2;
			this.ComboBoxSerialPort.DisplayMemberPath = "showName";
			this.TextBoxTCPIP.Text = Util.GetIPAddress();
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			// Exit ends the whole process, so no worker thread outlives the window.
			Environment.Exit(0);
		}

		private void ButtonOpenUDP_Click(object sender, RoutedEventArgs e)
		{
			// The caption is the state: 打开 means closed, so this click opens, and any other
			// caption closes.
			if (this.ButtonOpenUDP.Content.Equals("打开"))
			{
				// Init runs only while UDP.IsInit is false; after one successful Init, later opens
				// go straight to Start.
				if (this.UDP.IsInit || (!this.UDP.IsInit && this.UDP.Init(this.TextBoxHostIP.Text, int.Parse(this.TextBoxHostPort.Text), this.TextBoxClientIP.Text, int.Parse(this.TextBoxClientPort.Text))))
				{
					this.ButtonOpenSerialPort.IsEnabled = false;
					this.ButtonOpenTCP.IsEnabled = false;
					this.ComboBoxUDP.IsEnabled = false;
					this.TextBoxHostIP.IsEnabled = false;
					this.TextBoxHostPort.IsEnabled = false;
					this.TextBoxClientIP.IsEnabled = false;
					this.TextBoxClientPort.IsEnabled = false;
					this.ButtonOpenUDP.Content = "关闭";
					this.UDP.Start();
				}
				else
				{
					// On failure all controls stay enabled and the reason is read from
					// UDPBase.ErrorMessage.
					MessageBox.Show(UDPBase.ErrorMessage, "打开失败");
				}
			}
			else
			{
				this.UDPStop(false);
			}
		}

		/// <summary>
		/// Re-enables the controls; isRecursion true resets only the UI and leaves UDP.Stop
		/// uncalled.
		/// </summary>
		public void UDPStop(bool isRecursion = false)
		{
			this.ButtonOpenSerialPort.IsEnabled = true;
			this.ButtonOpenTCP.IsEnabled = true;
			this.ComboBoxUDP.IsEnabled = true;
			this.TextBoxHostIP.IsEnabled = true;
			this.TextBoxHostPort.IsEnabled = true;
			this.TextBoxClientIP.IsEnabled = true;
			this.TextBoxClientPort.IsEnabled = true;
			this.ButtonOpenUDP.Content = "打开";
			if (!isRecursion)
			{
				this.UDP.Stop();
			}
		}

		private void ButtonOpenSerialPort_Click(object sender, RoutedEventArgs e)
		{
			if (this.ButtonOpenSerialPort.Content.Equals("打开"))
			{
				SerialPortModel spm = this.ComboBoxSerialPort.SelectedItem as SerialPortModel;
				// With no port selected, spm is null and the exception goes to
				// Dispatcher_UnhandledException; an empty custom baud rate makes int.Parse throw
				// the same way.
				if (this.sp.Start(spm.comName, int.Parse(this.ComboBoxBaudRate.Text)))
				{
					this.ButtonOpenUDP.IsEnabled = false;
					this.ButtonOpenTCP.IsEnabled = false;
					this.ComboBoxSerialPort.IsEnabled = false;
					this.ComboBoxBaudRate.IsEnabled = false;
					this.ButtonOpenSerialPort.Content = "关闭";
				}
				else
				{
					MessageBox.Show(SerialPortBase.ErrorMessage, "打开失败");
				}
			}
			else
			{
				this.SerialPortStop(false);
			}
		}

		/// <summary>
		/// Same pattern as UDPStop: isRecursion true leaves sp.Stop uncalled.
		/// </summary>
		public void SerialPortStop(bool isRecursion = false)
		{
			this.ButtonOpenUDP.IsEnabled = true;
			this.ButtonOpenTCP.IsEnabled = true;
			this.ComboBoxSerialPort.IsEnabled = true;
			this.ComboBoxBaudRate.IsEnabled = true;
			this.ButtonOpenSerialPort.Content = "打开";
			if (!isRecursion)
			{
				this.sp.Stop();
			}
		}

		private void ButtonOpenTCP_Click(object sender, RoutedEventArgs e)
		{
			if (this.ButtonOpenTCP.Content.Equals("打开"))
			{
				int tcpport;
				// Here the port goes through TryParse, so a bad port shows a message instead of
				// throwing.
				if (int.TryParse(this.TextBoxTCPPort.Text, out tcpport))
				{
					// The third argument is true only when the first ComboBoxTCP entry is
					// selected.
					if (this.TCP.Start(this.TextBoxTCPIP.Text, tcpport, this.ComboBoxTCP.SelectedIndex == 0))
					{
						this.ButtonOpenUDP.IsEnabled = false;
						this.ButtonOpenSerialPort.IsEnabled = false;
						this.ComboBoxTCP.IsEnabled = false;
						this.TextBoxTCPIP.IsEnabled = false;
						this.TextBoxTCPPort.IsEnabled = false;
						this.ButtonOpenTCP.Content = "关闭";
					}
					else
					{
						MessageBox.Show(TCPBase.ErrorMessage, "打开失败");
					}
				}
				else
				{
					MessageBox.Show("端口错误。", "打开失败");
				}
			}
			else
			{
				this.TCPStop(false);
			}
		}

		/// <summary>
		/// Same pattern as UDPStop: isRecursion true leaves TCP.Stop uncalled.
		/// </summary>
		public void TCPStop(bool isRecursion = false)
		{
			this.ButtonOpenUDP.IsEnabled = true;
			this.ButtonOpenSerialPort.IsEnabled = true;
			this.ComboBoxTCP.IsEnabled = true;
			this.TextBoxTCPIP.IsEnabled = true;
			this.TextBoxTCPPort.IsEnabled = true;
			this.ButtonOpenTCP.Content = "打开";
			if (!isRecursion)
			{
				this.TCP.Stop();
			}
		}

		private void ComboBoxBaudRate_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// SelectedIndex is -1 when typed text matches no item, which leaves editability
			// unchanged.
			if (this.ComboBoxBaudRate.SelectedIndex != -1)
			{
				if (this.ComboBoxBaudRate.SelectedIndex == 0)
				{
					this.ComboBoxBaudRate.IsEditable = true;
					// Queued so the clear and focus run after this selection change has finished.
					Application.Current.Dispatcher.BeginInvoke(new Action(delegate ()
					{
						this.ComboBoxBaudRate.Text = "";
						this.ComboBoxBaudRate.Focus();
					}));
				}
				else
				{
					this.ComboBoxBaudRate.IsEditable = false;
				}
			}
		}

		private void ComboBoxBaudRate_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Keeps only digits, so "9a6b00" becomes "9600"; setting Text raises this handler
			// again, but digits-only text comes back unchanged.
			Regex reg = new Regex("\\d+");
			MatchCollection mats = reg.Matches(this.ComboBoxBaudRate.Text);
			string s = string.Empty;
			for (int i = 0; i < mats.Count; i++)
			{
				s += mats[i];
			}
			this.ComboBoxBaudRate.Text = s;
		}

		private void ComboBoxImageModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// SelectionChanged can fire while the XAML is still loading, before ImageShow exists.
			if (this.ImageShow != null)
			{
				switch (this.ComboBoxImageModel.SelectedIndex)
				{
					// Any index other than 0, 1 or 2 leaves Stretch as it was.
					case 0:
						this.ImageShow.Stretch = Stretch.Fill;
						break;
					case 1:
						this.ImageShow.Stretch = Stretch.None;
						break;
					case 2:
						this.ImageShow.Stretch = Stretch.Uniform;
						break;
				}
			}
		}

		private void ButtonClear_Click(object sender, RoutedEventArgs e)
		{
			// Clears only the shown image; the counters are reset separately through FPS.ResetRx.
			this.ImageShow.Source = null;
		}

		private void ButtonResetRx_Click(object sender, RoutedEventArgs e)
		{
			FPS.ResetRx();
		}

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			// The hook is added here because the native window handle exists only once the source
			// is initialized.
			HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
			if (source != null)
			{
				source.AddHook(new HwndSourceHook(this.WndProc));
			}
		}

		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
		{
			// Both arrival and removal rescan the serial port list.
			if (msg == WM_DEVICECHANGE)
			{
				switch (wparam.ToInt32())
				{
					case DBT_DEVICEARRIVAL:
						this.sp.searchAvailableSerialPort();
						break;
					case DBT_DEVICEREMOVECOMPLETE:
						this.sp.searchAvailableSerialPort();
						break;
				}
			}
			// Returning zero with handled untouched lets WPF go on processing every message.
			return IntPtr.Zero;
		}

		private void CheckBoxSaveImage_Click(object sender, RoutedEventArgs e)
		{
			// Checking asks for a folder; cancelling clears the path and unchecks the box, so the
			// box stays checked only with a chosen folder.
			if (this.CheckBoxSaveImage.IsChecked == true)
			{
				System.Windows.Forms.FolderBrowserDialog folder = new System.Windows.Forms.FolderBrowserDialog();
				folder.Description = "请选择保存路径";
				folder.RootFolder = Environment.SpecialFolder.Desktop;
				if (folder.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					FPS.m_SaveImagePath = folder.SelectedPath;
				}
				else
				{
					FPS.m_SaveImagePath = "";
					this.CheckBoxSaveImage.IsChecked = false;
				}
			}
			else
			{
				FPS.m_SaveImagePath = "";
			}
		}
	}
}
