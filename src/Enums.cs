/*
 * Declares the value sets of the COM API twice. One set is COM-visible in ZpsCOMLib for callers of
 * ApiService, and the other sits in ZpsCOMLib.WcfService for the wire contract with the host. Each
 * twin pair has the same member names in the same order with the same values, so a numeric cast
 * maps each member to its namesake. ServiceState has no wire twin. Adding or reordering a member
 * on only one side breaks that match.
 */
using System;
using System.Runtime.InteropServices;

namespace ZpsCOMLib
{
    [ComVisible(true)]
    public enum ServiceState { Ready, Error }

    [ComVisible(true)]
    public enum ErrorCode { UnknownError, TryItAgain, RequireAuthorization, InvalidAccount, InvalidPath, Cancelled, NotAllowed, NotFound }

    /// <summary>
    /// Folder and File are single bits and All is their union, so a filter test such as All &amp;
    /// File gives 2, which is not zero.
    /// </summary>
    [ComVisible(true)]
    [Flags]
    public enum ItemType { Folder = 1, File = 2, All = 3 }

    [ComVisible(true)]
    public enum FileType { Unknown, Image, Video }

    [ComVisible(true)]
    public enum ImageType { Unknown, Jpeg, Png }

    [ComVisible(true)]
    public enum VideoState { Processing, Ready, Failed }

    [ComVisible(true)]
    public enum ChangeType { Created, Updated, Renamed, Moved, Deleted }

    [ComVisible(true)]
    public enum ChangesState { Disabled, Enabled }

    [ComVisible(true)]
    public enum TransType { Upload, Update }

    [ComVisible(true)]
    public enum CanDoIt { No, Yes }

    [ComVisible(true)]
    public enum UICallbackCode { Message, Question }

    /// <summary>
    /// The eight distinct values of System.Drawing.RotateFlipType, under the same names.
    /// </summary>
    [ComVisible(true)]
    public enum RotateFlipType
    {
        /// <summary>
        /// Each value is the rotation step plus 4 when flipped on X, e.g. Rotate90FlipX = 1 + 4 =
        /// 5.
        /// </summary>
        RotateNoneFlipNone = 0, Rotate90FlipNone = 1, Rotate180FlipNone = 2, Rotate270FlipNone = 3,
        RotateNoneFlipX = 4, Rotate90FlipX = 5, Rotate180FlipX = 6, Rotate270FlipX = 7,
    }
}

namespace ZpsCOMLib.WcfService
{
    /// <summary>
    /// WCF's data contract serializer sends enum members by name, so renaming a member in this
    /// namespace changes what the host receives.
    /// </summary>
    public enum ErrorCode { UnknownError, TryItAgain, RequireAuthorization, InvalidAccount, InvalidPath, Cancelled, NotAllowed, NotFound }

    [Flags]
    public enum ItemType { Folder = 1, File = 2, All = 3 }

    public enum FileType { Unknown, Image, Video }

    public enum ImageType { Unknown, Jpeg, Png }

    public enum VideoState { Processing, Ready, Failed }

    public enum ChangeType { Created, Updated, Renamed, Moved, Deleted }

    public enum ChangesState { Disabled, Enabled }

    public enum TransType { Upload, Update }

    public enum CanDoIt { No, Yes }

    public enum UICallbackCode { Message, Question }

    public enum RotateFlipType
    {
        RotateNoneFlipNone = 0, Rotate90FlipNone = 1, Rotate180FlipNone = 2, Rotate270FlipNone = 3,
        RotateNoneFlipX = 4, Rotate90FlipX = 5, Rotate180FlipX = 6, Rotate270FlipX = 7,
    }
}
