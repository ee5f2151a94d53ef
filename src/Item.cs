/*
 * Describes an item as COM callers receive it in Response.Result. This covers its identity, counts
 * and times, an AllowedOperations block of flags and rules, and its image info, icons, sort key,
 * custom operations and AltStream entries. Each class mirrors a namesake in ZpsCOMLib.WcfService
 * with the same properties. The difference is that Item's optional numbers and times are
 * non-nullable here and hold placeholder values instead of null. The classes hold data only.
 */
using System;
using System.Runtime.InteropServices;

namespace ZpsCOMLib
{
    [ComVisible(true)]
    public class Item
    {
        public string Id { get; set; }
        /// <summary>-1 when the host gives none; likewise Size, MaxSize, Files and Folders.</summary>
        public int Index { get; set; }
        public string DisplayName { get; set; }
        public string PageUrl { get; set; }
        public ItemType Type { get; set; }
        public FileType FileType { get; set; }
        public string Version { get; set; }
        public long Size { get; set; }
        public long MaxSize { get; set; }
        public int Files { get; set; }
        public int Folders { get; set; }
        /// <summary>DateTime.MinValue when the host gives none; likewise ModifyTime.</summary>
        public DateTime CreateTime { get; set; }
        public DateTime ModifyTime { get; set; }
        public AllowedOperations AllowedOperations { get; set; }
        /// <summary>
        /// This is an array despite the singular type name, and each entry pairs a Name and a
        /// DisplayName with an OpenUrl.
        /// </summary>
        public CustomOperations[] CustomOperations { get; set; }
        public ImageInfo ImageInfo { get; set; }
        public Icon[] Icons { get; set; }
        public SortKey Sorting { get; set; }
        public AltStream[] AltStreams { get; set; }
        public bool EnableIndex { get; set; }
    }

    [ComVisible(true)]
    public class AllowedOperations
    {
        /// <summary>
        /// Creating files, creating folders and renaming each carry a RenamingRule; the file rule
        /// is the richer CreateFile subclass, which adds AltStreams and UpdateImage.
        /// </summary>
        public CreateFile CreateFile { get; set; }
        public RenamingRule CreateFolder { get; set; }
        public bool EnumFiles { get; set; }
        public bool EnumFolders { get; set; }
        public bool Delete { get; set; }
        public bool GetImage { get; set; }
        public RenamingRule Rename { get; set; }
        public SortKey[] SortKeys { get; set; }
        public bool UpdateStream { get; set; }
        public string[] SupportedFormats { get; set; }
        /// <summary>
        /// Unlike the flags around it, this is an ImageInfo, so it carries a width, a height and an
        /// image type.
        /// </summary>
        public ImageInfo UpdateImage { get; set; }
        public bool AltStreams { get; set; }
        public bool UpdateMetadata { get; set; }
        public bool GetMetadata { get; set; }
    }

    [ComVisible(true)]
    public class RenamingRule
    {
        public string Name { get; set; }
        public string InvalidChars { get; set; }
        public int MaxLength { get; set; }
        public bool OnlyOnce { get; set; }
    }

    [ComVisible(true)]
    public class CreateFile : RenamingRule
    {
        public bool AltStreams { get; set; }
        public ImageInfo UpdateImage { get; set; }
    }

    [ComVisible(true)]
    public class SortKey
    {
        /// <summary>
        /// Key and DescOrNewToBegin line up with the key and descOrNewToBegin parameters of
        /// IApiService.SortByKey.
        /// </summary>
        public string DisplayName { get; set; }
        public string Key { get; set; }
        public bool DescOrNewToBegin { get; set; }
    }

    [ComVisible(true)]
    public class ImageInfo
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public ImageType Type { get; set; }
    }

    [ComVisible(true)]
    public class Icon
    {
        public string Id { get; set; }
        public string Tooltip { get; set; }
    }

    [ComVisible(true)]
    public class Video
    {
        public VideoState Status { get; set; }
        public long Length { get; set; }
        public VideoStream[] Streams { get; set; }
    }

    [ComVisible(true)]
    public class VideoStream
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public long Size { get; set; }
        public string Url { get; set; }
    }

    [ComVisible(true)]
    public class CustomOperations
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public OpenUrl OpenUrl { get; set; }
    }

    [ComVisible(true)]
    public class AltStream
    {
        public string Name { get; set; }
        public long Size { get; set; }
    }
}
