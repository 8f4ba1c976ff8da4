// Stand-in for LibVLCSharp.WinForms.VideoView (not served for net48 here): a Control that hands
// its window to the MediaPlayer once its handle exists, so LibVLC draws the video into it.
using System.Windows.Forms;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WinForms
{
    public class VideoView : Control
    {
        private MediaPlayer? mediaPlayer;

        public VideoView()
        {
            BackColor = System.Drawing.Color.Black;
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
            else
            {
                mediaPlayer.XWindow = (uint)Handle.ToInt64();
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
            else
            {
                mediaPlayer.XWindow = 0;
            }
        }
    }
}
