using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

internal static class IconExtractor
{
	private const string ImageList2Guid = "192B9D83-50FC-457B-90A0-2B82A8B5DAE1";

	private const int ShilLarge = 0;

	private const int ShilSmall = 1;

	private const int ShilExtraLarge = 2;

	private const int ShilSysSmall = 3;

	private const int ShilJumbo = 4;

	private const int ShilLast = 4;

	private const int DrawTransparent = 1;

	private const int DrawImage = 32;

	private const int DrawScale = 8192;

	private enum HResultCode : uint
	{
		Ok = 0u,
		NotImplemented = 2147581953u,
		InvalidArgument = 2147598337u,
		Failure = 2147647488u,
		OutOfMemory = 2147684353u,
		Unexpected = 2147794944u,
		AccessDenied = 2147844096u,
		Aborted = 2147909632u
	}

	[Flags]
	private enum IconFlags : uint
	{
		ShowIconOverlay = 0x100u,
		ShowDisplayName = 0x200u,
		ShowTypeName = 0x400u,
		ShowAttributes = 0x800u,
		ShowIconLocation = 0x1000u,
		ShowExeType = 0x2000u,
		ShowSystemIndex = 0x4000u,
		ShowLinkOverlay = 0x8000u,
		ShowSelected = 0x10000u,
		ShowAttributesSpecified = 0x20000u,
		LargeIcon = 0u,
		SmallIcon = 1u,
		OpenIcon = 2u,
		ShellIconSize = 4u,
		UsePidl = 8u,
		UseFileAttributes = 0x10u,
		AddOverlays = 0x20u,
		OverlayIndex = 0x40u
	}

	private struct ShellFileInfo
	{
		public const int TypeNameLength = 80;

		public IntPtr IconHandle;

		public int IconIndex;

		public uint Attributes;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string DisplayName;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
		public string TypeName;
	}

	private struct NativeRect
	{
		public int Left;

		public int Top;

		public int Right;

		public int Bottom;
	}

	private struct NativeSize
	{
		private int Width;

		private int Height;
	}

	private struct ImageListInfo
	{
		public int Flags;

		public IntPtr Bitmap;

		public int Mask;

		public IntPtr Overlay;

		public int OffsetX;

		public int OffsetY;

		public int Width;

		public int Height;

		public int Left;

		public int Top;

		public int Right;

		public int Bottom;

		public int Count;

		public int Index;

		public int State;

		public int Style;

		public int BackColor;
	}

	private struct ImageInfo
	{
		public IntPtr Image;

		public IntPtr Mask;

		public int Left;

		public int Top;

		public NativeRect Bounds;
	}

	[ComImport]
	[Guid("46EB5926-582E-4017-9FDF-E8998DAA0950")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface INativeImageList
	{
		[MethodImpl(MethodImplOptions.PreserveSig)]
		int AddIcon(IntPtr p0, IntPtr p1, ref int p2);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int ReplaceIconAt(int p0, IntPtr p1, ref int p2);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int SetOverlayImage(int p0, int p1);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int Replace(int p0, IntPtr p1, IntPtr p2);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int AddMasked(IntPtr p0, int p1, ref int p2);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetImageListInfo(ref ImageListInfo p0);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int Remove(int p0);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetIconHandle(int p0, int p1, ref IntPtr p2);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetImageInfo(int p0, ref ImageInfo p1);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int CopyImage(int p0, INativeImageList p1, int p2, int p3);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int MergeImages(int p0, INativeImageList p1, int p2, int p3, int p4, ref Guid p5, ref IntPtr p6);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int CloneImageList(ref Guid p0, ref IntPtr p1);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetImageRect(int p0, ref NativeRect p1);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetIconSize(ref int p0, ref int p1);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int SetIconSize(int p0, int p1);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetImageCount(ref int p0);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int SetImageCount(int p0);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetBackColor(int p0, ref int p1);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int SetBackColor(ref int p0);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int Draw(int p0, int p1, int p2);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int BeginDrag();

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int DragMove(IntPtr p0, int p1, int p2);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int EndDrag(IntPtr p0);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int DragEnter(int p0, int p1);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int SetDragCursorImage(ref INativeImageList p0, int p1, int p2, int p3);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int DragLeave(int p0);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetDragImage(ref NativeSize p0, ref NativeSize p1, ref Guid p2, ref IntPtr p3);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int GetItemFlags(int p0, ref int p1);

		[MethodImpl(MethodImplOptions.PreserveSig)]
		int SetItemFlags(int p0, ref int p1);
	}

	[ComImport]
	[Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface INativeServiceProvider
	{
		void GetService(IntPtr p0, [MarshalAs(UnmanagedType.LPStruct)] Guid p1, [MarshalAs(UnmanagedType.LPStruct)] Guid p2, out IntPtr p3);

		void GetParent(out INativeServiceProvider p0);

		void GetHandle(HResultCode p0, out IntPtr p1);

		void GetSize(uint p0, out uint p1);

		void CompareTo(INativeServiceProvider p0, uint p1, out int p2);
	}

	[DllImport("shell32.dll", EntryPoint = "#727")]
	private static extern int GetImageList(int p0, ref Guid p1, ref INativeImageList p2);

	[DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
	private static extern int DestroyIcon(IntPtr p0);

	[DllImport("Shell32.dll", EntryPoint = "SHGetFileInfo")]
	private static extern IntPtr GetFileInfo(string p0, uint p1, ref ShellFileInfo p2, uint p3, uint p4);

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
		GetFileInfo(path, (uint)((!Directory.Exists(path)) ? 128 : 16), ref info, (uint)Marshal.SizeOf(info), 16u | ((iconIndex == -1) ? 16384u : 256u));
		if (info.IconHandle != IntPtr.Zero)
		{
			DestroyIcon(info.IconHandle);
		}
		INativeImageList imageList = null;
		Guid riid = new Guid("bef98b25-7739-4cf5-b7a1-25360931b19b");
		if (GetImageList(jumbo ? 4 : 0, ref riid, ref imageList) != 0)
		{
			return null;
		}
		Bitmap result = null;
		if (iconIndex != -1)
		{
			info.IconIndex = iconIndex;
		}
		IntPtr intPtr = IntPtr.Zero;
		if (imageList.GetIconHandle(info.IconIndex, 1, ref intPtr) == 0)
		{
			try
			{
				using (Icon icon = Icon.FromHandle(intPtr))
				{
					result = icon.ToBitmap();
				}
			}
			finally
			{
				DestroyIcon(intPtr);
			}
		}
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
