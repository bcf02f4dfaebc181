/*
 * Polls a native Spout receiver for 3-byte-per-pixel frames and copies them into a caller buffer.
 * Initialize allocates the receiver and sets its receiver name to senderName. GetImageSize polls
 * and refreshes Width and Height when the sender reports an update. ReceiveImage copies a frame
 * only when the caller's size matches, and Close frees the handle.
 */
using System;

namespace DisplayWrapper
{
    public class SpoutImage
    {
        /// <summary>
        /// IntPtr.Zero means not yet initialized or already closed; every method that uses the
        /// handle checks this first.
        /// </summary>
        private IntPtr receiver_ = IntPtr.Zero;
        public string SenderName { get; private set; } = "";
        public int Width { get; private set; } = 0;
        public int Height { get; private set; } = 0;

        public SpoutImage()
        {
        }

        public Boolean Initialize(string senderName)
        {
            receiver_ = DisplayNative.Spout_Alloc();
            if (receiver_ == IntPtr.Zero)
                return false;

            SenderName = senderName;
            DisplayNative.Spout_SetReceiverName(receiver_, SenderName);
            return true;
        }

        /// <summary>
        /// Resetting the handle makes a second Close do nothing.
        /// </summary>
        public void Close()
        {
            if (receiver_ != IntPtr.Zero)
            {
                DisplayNative.Spout_Free(receiver_);
                receiver_ = IntPtr.Zero;
            }
        }

        public Boolean HasData()
        {
            if (GetImageSize() > 0)
                return true;

            return false;
        }

        public int GetImageSize()
        {
            int size = 0;
            if (receiver_ == IntPtr.Zero)
                return size;
            // Starts from the cached size, so a failed poll or one with no update returns the last
            // known size. At 3 bytes per pixel, 1920 × 1080 gives 6,220,800; before any update it
            // is 0, so HasData is false.
            size = Width * Height * 3;
            // Poll call with a null buffer and zero size.
            if (DisplayNative.Spout_ReceiveImage(receiver_, IntPtr.Zero, 0, 0, true, false))
            {
                if (DisplayNative.Spout_IsUpdated(receiver_))
                {
                    this.Width = DisplayNative.Spout_GetSenderWidth(receiver_);
                    this.Height = DisplayNative.Spout_GetSenderHeight(receiver_);
                    size = Width * Height * 3;
                }
            }

            return size;
        }

        public Boolean ReceiveImage(IntPtr pixel, int size)
        {
            if (receiver_ == IntPtr.Zero)
                return false;

            int check_size = GetImageSize();
            // This method polls again itself. If the sender's size changed after the caller sized
            // its buffer, the sizes differ and nothing is copied; call GetImageSize again and
            // resize the buffer.
            if (check_size == 0 || (size != check_size))
                return false;

            return DisplayNative.Spout_ReceiveImage(receiver_, pixel, (uint)Width, (uint)Height, true, false);
        }
    }
}
