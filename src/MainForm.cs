/*
 * Hosts a LibVLCSharp video view inside a Windows Forms window and holds the player, stream, timer
 * and UI state as fields. The constructor stores the source, registers callbacks, builds the UI
 * and overlay, hooks close and shown events, and starts three repeating timers. Media loading is
 * deferred to the Load event. Window capture protection is applied through display affinity and
 * DWM attributes, and repeated failures are counted before any alert. The state-changed and
 * playback-ended callbacks are kept in delegate fields updated with compare-and-swap loops, so
 * they can be added or removed from any thread.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

public sealed partial class MainForm : Form
{
	/// <summary>
	/// -1 marks that no position has been recorded yet, since real media times are never negative.
	/// </summary>
	private double lastMediaSeconds = -1.0;

	private string titleText;

	private string subtitleText;

	private DateTime lastSampleTime = DateTime.MinValue;

	private bool isImaxPending = false;

	private DateTime lastSeekTime = DateTime.MinValue;

	private OverlayPanel overlayPanel;

	private Timer errorResetTimer;

	private Timer remoteSessionTimer;

	private bool isErrorShown;

	private KeyboardHook screenCaptureGuard;

	private ContentPanelHost contentPanelHost;

	private Panel headerPanel;

	private Label headerLabel;

	/// <summary>
	/// Volatile, so a write on one thread is seen by reads on other threads without a lock.
	/// </summary>
	private volatile bool isStopped;

	private double watchedSeconds;

	private bool isSeeking;

	private bool isPausedByUser;

	private bool isPausedForError;

	private bool isMuted = false;

	private bool isAutoPlay = false;

	private bool isEnabled = true;

	private bool isLive;

	private bool isRecording;

	private bool isPaused;

	private readonly string sourcePath;

	private string defaultTitle = StringTable.Get(-1881714859);

	private string sourceName;

	private LibVLCSharp.Shared.LibVLC libVlc;

	private LibVLCSharp.Shared.MediaPlayer mediaPlayer;

	private LibVLCSharp.Shared.Media currentMedia;

	private LibVLCSharp.Shared.StreamMediaInput streamInput;

	private LibVLCSharp.WinForms.VideoView videoView;

	private Panel loadingPanel;

	private Label loadingLabel;

	private ProgressBar bufferProgressBar;

	private EncryptedFileStream lessonStream;

	private Panel titleBarPanel;

	private Label titleBarLabel;

	private IconButton minimizeButton;

	private IconButton closeButton;

	private Panel bottomStripPanel;

	private Panel controlsPanel;

	private TableLayoutPanel buttonLayout;

	private FlowLayoutPanel leftButtonFlow;

	private Panel centerPanel;

	private FlowLayoutPanel rightButtonFlow;

	private IconButton playPauseButton;

	private IconButton volumeButton;

	private IconButton fullscreenButton;

	private IconButton imaxButton;

	private IconButton settingsButton;

	private IconButton fullscreenPlayPauseButton;

	private IconButton fullscreenExitButton;

	private IconButton fullscreenCloseButton;

	private RoundedMenuButton speedButton;

	private Label elapsedLabel;

	private Label durationLabel;

	private FocuslessTrackBar seekSlider;

	private Panel volumePopup;

	private TrackBar volumeTrackBar;

	private Timer progressTimer;

	private Timer clickTimer;

	private Point lastMousePosition;

	private int clickCount;

	private ToolTip tooltip;

	private Timer volumeHideTimer;

	private Timer processCheckTimer;

	private bool wasCaptureProtected;

	private string licenseSuffix = StringTable.Get(-1881716557);

	private bool isCaptureAlerted;

	private int captureFailureCount;

	private Timer heartbeatTimer;

	private int retryCount;

	private bool isFullscreen;

	private Rectangle normalBounds;

	private bool wasTopMost;

	private bool controlsWereVisible;

	private bool titleBarWasVisible;

	private Size normalMinimumSize;

	private int titleBarHeight;

	private DockStyle videoDock;

	private Rectangle videoBounds;

	private bool isSeekDragging;

	private Label seekTooltipLabel;

	private bool isImaxMode;

	private Timer controlsHideTimer;

	private int hideDelayMs = 2500;

	/// <summary>
	/// -1000 marks that no pointer position has been taken yet.
	/// </summary>
	private float lastPointerX = -1000f;

	private float lastPointerY = -1000f;

	private Timer cursorWatchTimer;

	private Rectangle restoreBounds;

	/// <summary>
	/// int.MinValue marks that no cursor position has been seen yet.
	/// </summary>
	private Point lastCursorPosition = new Point(int.MinValue, int.MinValue);

	private FormWindowState windowState;

	private List<FileItem> playlistItems;

	private string mediaPath;

	/// <summary>
	/// -1 means no playlist entry is selected, since valid indexes start at 0.
	/// </summary>
	private int playlistIndex = -1;

	private double playbackSpeed = 1.0;

	private int traceCount;

	private PlaybackTrace currentTrace;

	private double? resumeSeconds;

	private DateTime lastSaveTime = DateTime.MinValue;

	private int reconnectAttempts;

	private DateTime lastKeyTime = DateTime.MinValue;

	private string errorText;

	private string folderName;

	private Action stateChanged;

	private Action playbackEnded;

	/// <summary>
	/// One generator per form instance, unlike randomSource, which every instance shares.
	/// </summary>
	private readonly Random jitterRandom = new Random();

	private string marqueeText;

	private string startPath;

	private Timer marqueeTimer;

	private static readonly Random randomSource = new Random();

	private static readonly TimeSpan fadeDuration = TimeSpan.FromMilliseconds(300.0);

	/// <summary>
	/// SetLastError = true on the affinity imports lets Marshal.GetLastWin32Error report the
	/// failure of those exact calls.
	/// </summary>
	[DllImport("user32.dll")]
	private static extern bool ReleaseCapture();

	[DllImport("user32.dll")]
	private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

	[DllImport("user32.dll", SetLastError = true)]
	internal static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);

	[DllImport("user32.dll", SetLastError = true)]
	private static extern bool GetWindowDisplayAffinity(IntPtr hWnd, out uint affinity);

	[DllImport("dwmapi.dll")]
	private static extern int DwmSetWindowAttribute(IntPtr hwnd, DwmWindowAttribute attribute, ref int value, int size);

	protected override CreateParams CreateParams
	{
		get
		{
			CreateParams cp = base.CreateParams;
			// Adds fixed style bits to whatever the base form already requests, leaving the
			// existing bits in place.
			cp.Style |= 33816576;
			return cp;
		}
	}

	public MainForm(string filePath, string sourceName, Action onStateChanged, Action onPlaybackEnded)
	{
		sourcePath = filePath;
		this.sourceName = sourceName;
		if (onStateChanged != null)
		{
			AddStateChangedHandler(onStateChanged);
		}
		if (onPlaybackEnded != null)
		{
			AddPlaybackEndedHandler(onPlaybackEnded);
		}
		InitializeUi();
		// The overlay is put at child index 0, the front of the z-order. The control and title
		// bars are then brought in front of it, so they stay usable while it covers the video.
		overlayPanel = new OverlayPanel
		{
			Visible = false,
			Dock = DockStyle.Fill
		};
		Controls.Add(overlayPanel);
		Controls.SetChildIndex(overlayPanel, 0);
		controlsPanel.BringToFront();
		titleBarPanel.BringToFront();
		try
		{
			// Logging failures are swallowed so that a logging problem cannot stop the window from
			// being built.
			Logger.LogInfo(StringTable.Get(-1881716564), new Dictionary<string, object>
			{
				[StringTable.Get(-1881680015)] = Path.GetFileName(sourcePath)
			}, null);
		}
		catch
		{
		}
		base.FormClosing += OnFormClosing;
		base.Shown += OnFormLoad;
		try
		{
			// Removing before adding keeps one registration even if another form already added the
			// same listener.
			ProcessGuard.RemoveLogListener(ShowPlaybackError);
			ProcessGuard.AddLogListener(ShowPlaybackError);
		}
		catch
		{
		}
		try
		{
			if (remoteSessionTimer == null)
			{
				remoteSessionTimer = new Timer
				{
					Interval = 2000
				};
				remoteSessionTimer.Tick += OnRemoteSessionTick;
			}
			remoteSessionTimer.Start();
		}
		catch
		{
		}
		// Yielding and then waiting 80 ms lets the form finish showing before LoadMediaAsync
		// starts.
		Load += async delegate
		{
			await Task.Yield();
			await Task.Delay(80);
			await LoadMediaAsync();
		};
		processCheckTimer = new Timer
		{
			Interval = 3000
		};
		// OnResized runs every 3 seconds from this timer, not only on resize events.
		processCheckTimer.Tick += OnResized;
		processCheckTimer.Start();
		heartbeatTimer = new Timer
		{
			Interval = 5000
		};
		heartbeatTimer.Tick += OnHeartbeat;
		heartbeatTimer.Start();
	}

	/// <summary>
	/// The getter and setter pairs below only read or write their field. None validates its input
	/// or raises stateChanged.
	/// </summary>
	public string GetTitleText()
	{
		return titleText;
	}

	public void SetTitleText(string value)
	{
		titleText = value;
	}

	public string GetSubtitleText()
	{
		return subtitleText;
	}

	public void SetSubtitleText(string value)
	{
		subtitleText = value;
	}

	internal bool IsImaxPending()
	{
		return isImaxPending;
	}

	internal void SetImaxPending(bool value)
	{
		isImaxPending = value;
	}

	public bool IsMuted()
	{
		return isMuted;
	}

	public void SetMuted(bool value)
	{
		isMuted = value;
	}

	public bool IsAutoPlay()
	{
		return isAutoPlay;
	}

	public void SetAutoPlay(bool value)
	{
		isAutoPlay = value;
	}

	public bool IsEnabled()
	{
		return isEnabled;
	}

	public void SetEnabled(bool value)
	{
		isEnabled = value;
	}

	public bool IsLive()
	{
		return isLive;
	}

	public void SetLive(bool value)
	{
		isLive = value;
	}

	public bool IsRecording()
	{
		return isRecording;
	}

	public void SetRecording(bool value)
	{
		isRecording = value;
	}

	public bool IsPaused()
	{
		return isPaused;
	}

	public void SetPaused(bool value)
	{
		isPaused = value;
	}

	/// <summary>
	/// Each step has its own try, so a failure while uninstalling the guard does not skip
	/// ProcessGuard.Stop.
	/// </summary>
	public void ReleaseResources()
	{
		try
		{
			screenCaptureGuard?.Uninstall();
		}
		catch
		{
		}
		try
		{
			ProcessGuard.Stop();
		}
		catch
		{
		}
	}

	internal static void VerifyProcessIdentity()
	{
		try
		{
			// The paths are compared case-insensitively. A mismatch ends the process through
			// FailFast. Any exception during the check, including one from QueryText, kills the
			// current process instead.
			if (!string.Equals(TrustVerifier.QueryText(), Program2.GetAppDirectory(), StringComparison.OrdinalIgnoreCase))
			{
				string text = StringTable.Get(-1881716487);
				Environment.FailFast(text);
			}
		}
		catch
		{
			Process.GetCurrentProcess().Kill();
		}
	}

	private bool CheckCaptureProtection()
	{
		// Without a live handle there is no window to protect, so the check reports false and
		// leaves the counters alone.
		if (base.IsDisposed || base.Disposing || !IsHandleCreated)
		{
			return false;
		}
		try
		{
			bool isSet = SetWindowDisplayAffinity(base.Handle, 17u);
			int setError = isSet ? 0 : Marshal.GetLastWin32Error();
			// If the first affinity value is rejected with error 87 (invalid parameter), the call
			// is retried with value 1.
			if (!isSet && setError == 87)
			{
				isSet = SetWindowDisplayAffinity(base.Handle, 1u);
				setError = isSet ? 0 : Marshal.GetLastWin32Error();
			}
			bool isRead = GetWindowDisplayAffinity(base.Handle, out uint affinity);
			int readError = isRead ? 0 : Marshal.GetLastWin32Error();
			// Success requires the set call to succeed and the read-back to return one of the two
			// requested values. Success also clears the failure streak and the alert flag.
			if (isSet && isRead && (affinity == 17 || affinity == 1))
			{
				wasCaptureProtected = true;
				captureFailureCount = 0;
				isCaptureAlerted = false;
				return true;
			}
			captureFailureCount++;
			// Only the first failure of a streak is logged, to avoid a warning on every call.
			if (captureFailureCount == 1)
			{
				Logger.LogWarning(StringTable.Get(-1881716536), StringTable.Get(-1881716689), new Dictionary<string, object>
				{
					[StringTable.Get(-1881716617)] = isSet,
					[StringTable.Get(-1881716638)] = isRead,
					[StringTable.Get(-1881716656)] = affinity,
					[StringTable.Get(-1881716671)] = setError,
					[StringTable.Get(-1881716303)] = readError
				}, null);
			}
			// The alert needs protection to have worked once before and two failures in a row. For
			// example, success, fail (count 1, logged), fail (count 2, alert), and further
			// failures stay silent until a success resets isCaptureAlerted.
			if (wasCaptureProtected && captureFailureCount >= 2 && !isCaptureAlerted)
			{
				isCaptureAlerted = true;
				ShowPlaybackError(StringTable.Get(-1881716320));
			}
			return false;
		}
		catch (Exception ex)
		{
			try
			{
				Logger.LogWarning(StringTable.Get(-1881716345), StringTable.Get(-1881716259), new ErrorPair<string, int>(ex.GetType().Name, ex.HResult), null);
			}
			catch
			{
			}
			return false;
		}
	}

	private void ApplyDwmAttributes()
	{
		int value = 1;
		nint handle = base.Handle;
		try
		{
			// Each attribute is set to the int 1 with size 4. The returned HRESULTs are ignored,
			// so one failing attribute does not stop the others.
			DwmSetWindowAttribute(handle, DwmWindowAttribute.DisallowPeek, ref value, 4);
			DwmSetWindowAttribute(handle, DwmWindowAttribute.ExcludedFromPeek, ref value, 4);
			DwmSetWindowAttribute(handle, DwmWindowAttribute.ForceIconicRepresentation, ref value, 4);
			DwmSetWindowAttribute(handle, DwmWindowAttribute.HasIconicBitmap, ref value, 4);
		}
		catch
		{
		}
	}

	public void SetChannelCode(string code)
	{
		// Null, empty or whitespace-only input leaves licenseSuffix unchanged.
		if (string.IsNullOrWhiteSpace(code))
		{
			return;
		}
		string upper = new string(code.ToUpperInvariant().ToCharArray());
		string kept = string.Empty;
		// Keeps only letters and digits, then takes the last four. For example, "ab-12 cd" becomes
		// "AB12CD" and the suffix "12CD". If fewer than four characters survive, the old suffix
		// stays.
		foreach (char c in upper)
		{
			if (char.IsLetterOrDigit(c))
			{
				kept += c;
			}
		}
		if (kept.Length >= 4)
		{
			licenseSuffix = kept.Substring(kept.Length - 4);
		}
	}

	private static string GenerateRandomToken(int length)
	{
		char[] chars = new char[length];
		for (int i = 0; i < length; i++)
		{
			// Next(32) picks indexes 0 to 31, so the table string must have at least 32
			// characters. A length of 0 returns an empty string.
			chars[i] = StringTable.Get(-1881734623)[randomSource.Next(32)];
		}
		return new string(chars);
	}

	/// <summary>
	/// This is a lock-free add. It combines the handler with the value read, then publishes the
	/// result only if the field still holds that value, and otherwise retries with the newer value.
	/// Adding the same handler twice makes it run twice.
	/// </summary>
	public void AddStateChangedHandler(Action handler)
	{
		Action current = stateChanged;
		while (true)
		{
			Action expected = current;
			Action updated = (Action)Delegate.Combine(expected, handler);
			Action actual = Interlocked.CompareExchange(ref stateChanged, updated, expected);
			if (actual == expected)
			{
				break;
			}
			current = actual;
		}
	}

	/// <summary>
	/// Same compare-and-swap loop as the add. Delegate.Remove drops the last matching occurrence
	/// and leaves the list unchanged if the handler is not there.
	/// </summary>
	public void RemoveStateChangedHandler(Action handler)
	{
		Action current = stateChanged;
		while (true)
		{
			Action expected = current;
			Action updated = (Action)Delegate.Remove(expected, handler);
			Action actual = Interlocked.CompareExchange(ref stateChanged, updated, expected);
			if (actual == expected)
			{
				break;
			}
			current = actual;
		}
	}

	public void AddPlaybackEndedHandler(Action handler)
	{
		Action current = playbackEnded;
		while (true)
		{
			Action expected = current;
			Action updated = (Action)Delegate.Combine(expected, handler);
			Action actual = Interlocked.CompareExchange(ref playbackEnded, updated, expected);
			if (actual == expected)
			{
				break;
			}
			current = actual;
		}
	}

	public void RemovePlaybackEndedHandler(Action handler)
	{
		Action current = playbackEnded;
		while (true)
		{
			Action expected = current;
			Action updated = (Action)Delegate.Remove(expected, handler);
			Action actual = Interlocked.CompareExchange(ref playbackEnded, updated, expected);
			if (actual == expected)
			{
				break;
			}
			current = actual;
		}
	}

	/// <summary>
	/// Null handlers are skipped. Calling this more than once adds duplicates, because it only adds
	/// and never replaces.
	/// </summary>
	public void SetHandlers(Action onStateChanged, Action onPlaybackEnded)
	{
		if (onStateChanged != null)
		{
			AddStateChangedHandler(onStateChanged);
		}
		if (onPlaybackEnded != null)
		{
			AddPlaybackEndedHandler(onPlaybackEnded);
		}
	}
}
