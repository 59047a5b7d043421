/*
 * Turns a file or folder path into a Bitmap of the icon the Windows shell shows for it.
 * LoadFileIcon gets the icon's index in the system image list from SHGetFileInfo, or takes a
 * caller-supplied index. It then fetches the jumbo or large system image list through the
 * ordinal-727 export and draws that index out as an icon. A jumbo result that is blank outside its
 * top-left area is replaced by a second pass at large size. The structs and COM interfaces mirror
 * native layouts and must keep their field and member order.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

internal static class IconExtractor
{
	private const string ImageList2Guid = "192B9D83-50FC-457B-90A0-2B82A8B5DAE1";

	/// <summary>
	/// Size selectors passed as the first argument to GetImageList.
	/// </summary>
	private const int ShilLarge = 0;

	private const int ShilSmall = 1;

	private const int ShilExtraLarge = 2;

	private const int ShilSysSmall = 3;

	private const int ShilJumbo = 4;

	private const int ShilLast = 4;

	private const int DrawTransparent = 1;

	private const int DrawImage = 32;

	private const int DrawScale = 8192;

	private enum SIGDN : uint
	{
		NormalDisplay = 0u,
		ParentRelativeParsing = 2147581953u,
		ParentRelativeForAddressBar = 2147598337u,
		DesktopAbsoluteParsing = 2147647488u,
		ParentRelativeEditing = 2147684353u,
		DesktopAbsoluteEditing = 2147794944u,
		FileSysPath = 2147844096u,
		Url = 2147909632u
	}

	[Flags]
	private enum IconFlags : uint
	{
		Icon = 0x100u,
		DisplayName = 0x200u,
		TypeName = 0x400u,
		Attributes = 0x800u,
		IconLocation = 0x1000u,
		ExeType = 0x2000u,
		SysIconIndex = 0x4000u,
		LinkOverlay = 0x8000u,
		Selected = 0x10000u,
		AttrSpecified = 0x20000u,
		LargeIcon = 0u,
		SmallIcon = 1u,
		OpenIcon = 2u,
		ShellIconSize = 4u,
		Pidl = 8u,
		UseFileAttributes = 0x10u,
		AddOverlays = 0x20u,
		OverlayIndex = 0x40u
	}

	/// <summary>
	/// SHGetFileInfo fills this struct, and its Marshal.SizeOf is passed as the buffer size. The
	/// two strings are inline buffers of 260 and 80 characters, so field order and sizes must match
	/// the native layout.
	/// </summary>
	private struct ShellFileInfo
	{
		public const int TypeNameLength = 80;

		public IntPtr IconHandle;

		public int IconIndex;

		public uint Attributes;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string DisplayName;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = TypeNameLength)]
		public string TypeName;
	}

	private struct NativeRect
	{
		public int Left;

		public int Top;

		public int Right;

		public int Bottom;
	}

	private struct NativePoint
	{
		private int X;

		private int Y;
	}

	private struct ImageListDrawParams
	{
		public int Size;

		public IntPtr ImageList;

		public int Index;

		public IntPtr DeviceContext;

		public int X;

		public int Y;

		public int Width;

		public int Height;

		public int BitmapX;

		public int BitmapY;

		public int BackColor;

		public int ForeColor;

		public int Style;

		public int RasterOperation;

		public int State;

		public int Frame;

		public int Effect;
	}

	private struct ImageInfo
	{
		public IntPtr Image;

		public IntPtr Mask;

		public int Left;

		public int Top;

		public NativeRect Bounds;
	}

	/// <summary>
	/// COM interop relies on the members being declared in native vtable order, so none may be
	/// reordered, removed or inserted. PreserveSig makes each method return its HRESULT as an int,
	/// with 0 meaning success, instead of throwing.
	/// </summary>
	[ComImport]
	[Guid("46EB5926-582E-4017-9FDF-E8998DAA0950")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface IImageList
	{
		[MethodImpl(MethodImplOptions.PreserveSig)]
		int Add(IntPtr image, IntPtr mask, ref int index);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int ReplaceIcon(int index, IntPtr icon, ref int newIndex);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int SetOverlayImage(int image, int overlay);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int Replace(int index, IntPtr image, IntPtr mask);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int AddMasked(IntPtr image, int maskColor, ref int index);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int Draw(ref ImageListDrawParams parameters);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int Remove(int index);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetIcon(int index, int flags, ref IntPtr icon);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetImageInfo(int index, ref ImageInfo info);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int Copy(int destination, IImageList source, int sourceIndex, int flags);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int Merge(int index1, IImageList imageList2, int index2, int dx, int dy, ref Guid riid, ref IntPtr result);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int Clone(ref Guid riid, ref IntPtr result);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetImageRect(int index, ref NativeRect rect);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetIconSize(ref int width, ref int height);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int SetIconSize(int width, int height);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetImageCount(ref int count);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int SetImageCount(int count);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int SetBkColor(int color, ref int previous);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetBkColor(ref int color);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int BeginDrag(int track, int hotspotX, int hotspotY);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int EndDrag();

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int DragEnter(IntPtr lockWindow, int x, int y);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int DragLeave(IntPtr lockWindow);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int DragMove(int x, int y);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int SetDragCursorImage(ref IImageList imageList, int drag, int hotspotX, int hotspotY);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int DragShowNolock(int show);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetDragImage(ref NativePoint point, ref NativePoint hotspot, ref Guid riid, ref IntPtr result);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetItemFlags(int index, ref int flags);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetOverlayImage(int overlay, ref int index);
	}

	[ComImport]
	[Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface IShellItem
	{
		void BindToHandler(IntPtr bindContext, [MarshalAs(UnmanagedType.LPStruct)] Guid handler, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr result);

		void GetParent(out IShellItem parent);

		void GetDisplayName(SIGDN type, out IntPtr name);

		void GetAttributes(uint mask, out uint attributes);

		void Compare(IShellItem item, uint hint, out int order);
	}

	[DllImport("shell32.dll", EntryPoint = "#727")]
	private static extern int GetImageList(int imageList, ref Guid riid, ref IImageList result);

	[DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
	private static extern int DestroyIcon(IntPtr icon);

	[DllImport("Shell32.dll", EntryPoint = "SHGetFileInfo")]
	private static extern IntPtr GetFileInfo(string path, uint fileAttributes, ref ShellFileInfo info, uint infoSize, uint flags);

	/// <summary>
	/// Reports whether any pixel with both coordinates above 48 is non-transparent, and stops at
	/// the first such pixel. A 256×256 jumbo bitmap whose opaque pixels all lie in the top-left
	/// 49×49 square returns false, and LoadFileIcon treats that as an empty jumbo icon. A bitmap 49
	/// pixels high or smaller always returns false.
	/// </summary>
	internal static bool HasContent(Bitmap bitmap)
	{
		for (int row = 0; row < bitmap.Height; row++)
		{
			for (int column = 0; column < bitmap.Width; column++)
			{
				Color pixel = bitmap.GetPixel(row, column);
				if (pixel.A != 0 && row > 48 && column > 48)
				{
					return true;
				}
			}
		}
		return false;
	}

	internal static Bitmap LoadFileIcon(string path, bool jumbo = true, int iconIndex = -1)
	{
		ShellFileInfo info = default(ShellFileInfo);
		if (iconIndex != -1)
		{
			info.IconIndex = iconIndex;
		}
		// UseFileAttributes makes SHGetFileInfo work from the path and the given attribute alone,
		// so the file need not exist. An existing directory is passed as Directory. With no caller
		// index the call asks for SysIconIndex, which fills info.IconIndex; otherwise it asks for
		// Icon.
		GetFileInfo(path, (uint)((!Directory.Exists(path)) ? FileAttributes.Normal : FileAttributes.Directory), ref info, (uint)Marshal.SizeOf(info), (uint)(IconFlags.UseFileAttributes | ((iconIndex == -1) ? IconFlags.SysIconIndex : IconFlags.Icon)));
		// Only the index is used later, so any icon handle returned here is released at once.
		if (info.IconHandle != IntPtr.Zero)
		{
			DestroyIcon(info.IconHandle);
		}
		IImageList imageList = null;
		Guid riid = new Guid("bef98b25-7739-4cf5-b7a1-25360931b19b");
		// A non-zero HRESULT returns null, with no fallback size.
		if (GetImageList(jumbo ? ShilJumbo : ShilLarge, ref riid, ref imageList) != 0)
		{
			return null;
		}
		Bitmap result = null;
		// A caller-supplied index overrides whatever SHGetFileInfo wrote into IconIndex.
		if (iconIndex != -1)
		{
			info.IconIndex = iconIndex;
		}
		IntPtr iconHandle = IntPtr.Zero;
		if (imageList.GetIcon(info.IconIndex, DrawTransparent, ref iconHandle) == 0)
		{
			try
			{
				// Icon.FromHandle does not take ownership of the handle. The bitmap copy is kept,
				// and the handle is destroyed in finally even if the conversion throws.
				using (Icon icon = Icon.FromHandle(iconHandle))
				{
					result = icon.ToBitmap();
				}
			}
			finally
			{
				DestroyIcon(iconHandle);
			}
		}
		// A jumbo bitmap that is null or fails HasContent is disposed, and the call repeats once
		// at large size; that call passes jumbo as false, so it does not recurse. The caller owns
		// the returned bitmap, which can be null.
		if (jumbo)
		{
			if (result != null && HasContent(result))
			{
				return result;
			}
			result?.Dispose();
			return LoadFileIcon(path, false, iconIndex);
		}
		return result;
	}
}
