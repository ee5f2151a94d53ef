/*
 * Holds the envelope that every COM call answers with, and the error, URL, UI prompt and change
 * records it can carry. Success is judged only by Error being null. Result is an untyped object
 * whose runtime type depends on the call, such as Item, Item[] or byte[] in the example program.
 */
using System;
using System.Runtime.InteropServices;

namespace ZpsCOMLib
{
    [ComVisible(true)]
    public class Response
    {
        public long Timestamp { get; set; }
        public long ChangeNumber { get; set; }
        public Error Error { get; set; }
        /// <summary>
        /// Warning does not affect IsOK, so a response can be OK and still carry a warning.
        /// </summary>
        public Error Warning { get; set; }
        public OpenUrl OpenUrl { get; set; }
        public UICallback UICallback { get; set; }
        /// <summary>
        /// Result is declared as object so that one envelope serves every call; callers test its
        /// type before use, as Print does.
        /// </summary>
        public object Result { get; set; }

        public bool IsOK
        {
            get { return Error == null; }
        }
    }

    [ComVisible(true)]
    public class Error
    {
        public ErrorCode Code { get; set; }
        public string Message { get; set; }
        public string Info { get; set; }
    }

    /// <summary>
    /// Thrown by ToResponse for a TryItAgain answer, so that DoIt retries the call once.
    /// </summary>
    public class TryItAgainException : Exception
    {
    }

    [ComVisible(true)]
    public class OpenUrl
    {
        public string Url { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool DefaultBrowser { get; set; }
        public string Text { get; set; }
    }

    [ComVisible(true)]
    public class UICallback
    {
        public UICallbackCode Code { get; set; }
        public UICallbackButton[] Buttons { get; set; }
        public string[] Path { get; set; }
        public string Message { get; set; }
    }

    [ComVisible(true)]
    public class UICallbackButton
    {
        public string CustomOp { get; set; }
        public string Text { get; set; }
    }

    [ComVisible(true)]
    public class Change
    {
        public long Number { get; set; }
        public long ChangeTime { get; set; }
        public ChangeType ChangeType { get; set; }
        public ItemType ItemType { get; set; }
        public string[] Path { get; set; }
    }
}
