// Stand-in for LibVLCSharp.WinForms.VideoView (not served for net48 here): a Control that hands
// its window to the MediaPlayer once its handle exists, so LibVLC draws the video into it; off
// Windows it takes LibVLC's decoded frames (video callbacks) and paints them itself, since LibVLC's
// X11 outputs are not among the installed plugins.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WinForms
{
    public class VideoView : Control
    {
        private MediaPlayer? mediaPlayer;

        private readonly object frameLock = new object();

        private IntPtr frameBuffer;

        private Bitmap? frame;

        private MediaPlayer.LibVLCVideoFormatCb? formatCallback;

        private MediaPlayer.LibVLCVideoCleanupCb? cleanupCallback;

        private MediaPlayer.LibVLCVideoLockCb? lockCallback;

        private MediaPlayer.LibVLCVideoUnlockCb? unlockCallback;

        private MediaPlayer.LibVLCVideoDisplayCb? displayCallback;

        public VideoView()
        {
            BackColor = System.Drawing.Color.Black;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        }

        public MediaPlayer? MediaPlayer
        {
            get => mediaPlayer;
            set
            {
                if (ReferenceEquals(mediaPlayer, value))
                {
                    return;
                }

                Detach();
                mediaPlayer = value;
                if (mediaPlayer != null && Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    UseFrameCallbacks(mediaPlayer);
                }
                if (IsHandleCreated)
                {
                    Attach();
                }
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Attach();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            Detach();
            base.OnHandleDestroyed(e);
        }

        private void Attach()
        {
            if (mediaPlayer == null)
            {
                return;
            }

            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                mediaPlayer.Hwnd = Handle;
            }
        }

        private void Detach()
        {
            if (mediaPlayer == null)
            {
                return;
            }

            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                mediaPlayer.Hwnd = IntPtr.Zero;
            }
        }

        /// <summary>
        /// LibVLC decodes into one 32-bit RGB buffer of the video's size; each shown frame is copied
        /// into a bitmap that OnPaint scales into the control.
        /// </summary>
        private void UseFrameCallbacks(MediaPlayer player)
        {
            formatCallback = (ref IntPtr opaque, IntPtr chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines) =>
            {
                Marshal.Copy(new[] { (byte)'R', (byte)'V', (byte)'3', (byte)'2' }, 0, chroma, 4);
                pitches = width * 4;
                lines = height;
                lock (frameLock)
                {
                    FreeFrame();
                    frameBuffer = Marshal.AllocHGlobal((int)(pitches * lines));
                    frame = new Bitmap((int)width, (int)height, PixelFormat.Format32bppRgb);
                }
                return 1;
            };
            cleanupCallback = (ref IntPtr opaque) =>
            {
                lock (frameLock)
                {
                    FreeFrame();
                }
            };
            lockCallback = (opaque, planes) =>
            {
                Marshal.WriteIntPtr(planes, frameBuffer);
                return IntPtr.Zero;
            };
            unlockCallback = (opaque, picture, planes) => { };
            displayCallback = (opaque, picture) =>
            {
                lock (frameLock)
                {
                    if (frame == null || frameBuffer == IntPtr.Zero)
                    {
                        return;
                    }
                    var rect = new Rectangle(0, 0, frame.Width, frame.Height);
                    BitmapData data = frame.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                    byte[] row = new byte[frame.Width * 4];
                    for (int y = 0; y < frame.Height; y++)
                    {
                        Marshal.Copy(frameBuffer + y * row.Length, row, 0, row.Length);
                        Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                    }
                    frame.UnlockBits(data);
                }
                if (IsHandleCreated && !IsDisposed)
                {
                    try
                    {
                        BeginInvoke(new Action(Invalidate));
                    }
                    catch
                    {
                    }
                }
            };
            player.SetVideoFormatCallbacks(formatCallback, cleanupCallback);
            player.SetVideoCallbacks(lockCallback, unlockCallback, displayCallback);
        }

        private void FreeFrame()
        {
            if (frameBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(frameBuffer);
                frameBuffer = IntPtr.Zero;
            }
            frame?.Dispose();
            frame = null;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            lock (frameLock)
            {
                if (frame != null)
                {
                    e.Graphics.DrawImage(frame, ClientRectangle);
                }
            }
            base.OnPaint(e);
        }
    }
}
