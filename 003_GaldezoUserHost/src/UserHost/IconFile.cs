/*
 * Loads a module or icon file as a data file and rebuilds each icon group resource into a
 * standalone icon-file byte layout, cached in enumeration order. The constructor does all of the
 * extraction, so Count, GetImageBytes and GetLargestBitmap only read the cached groups.
 * GetLargestBitmap decodes one group into bitmaps and keeps the highest-ranked image.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

/* This class extract icons from a file and check the count of icon in given file */

class IconFile
{
    static private readonly IntPtr RT_GROUP_ICON = (IntPtr)14;
    static private readonly IntPtr RT_ICON = (IntPtr)3;
    /// <summary>
    /// Passed to LoadLibraryEx so resources can be read without running the module's code;
    /// extract_bits frees the handle after enumeration.
    /// </summary>
    private const uint LOAD_LIBRARY_AS_DATAFILE = 2;
    private string _filen;

    private class IconImage : IComparable
    {
        internal IconImage(Bitmap bmp, ushort bitcount)
        {
            _bpp = bitcount;
            _bmp = bmp;
        }
        internal int Height { get { return _bmp.Height; } }
        internal int Width { get { return _bmp.Width; } }
        internal ushort BitCount { get { return _bpp; } }
        internal Bitmap Bitmap { get { return _bmp; } }
        /// <summary>
        /// Ranks by bit count first, then by height or width, so a 32-bit 16x16 image outranks an
        /// 8-bit 256x256 one; only equal bit count, height and width give 0.
        /// </summary>
        public int CompareTo(Object obj)
        {
            if (obj == null)
                return 1;
            IconImage icosz = obj as IconImage;
            if (icosz == null)
                throw new ArgumentException("object is not an icon-size object");
            else
            {
                if (this.BitCount == icosz.BitCount && this.Height == icosz.Height && this.Width == icosz.Width)
                    return 0;
                else if (this.BitCount > icosz.BitCount || (this.BitCount == icosz.BitCount && this.Height > icosz.Height) || (this.BitCount == icosz.BitCount && this.Width > icosz.Width))
                    return 1;
                else
                    return -1;
            }
        }
        private ushort _bpp;
        private Bitmap _bmp;
    }
    /// <summary>
    /// One complete icon-file byte array per group; the list index is the icon index used by
    /// GetImageBytes and GetLargestBitmap.
    /// </summary>
    private List<Byte[]> _group = new List<Byte[]>();
    internal IconFile(String filen)
    {
        _filen = filen;
        extract_bits();
    }
    internal String Path { get { return _filen; } }
    internal int Count { get { return (_group == null) ? 0 : _group.Count; } }
    /// <summary>
    /// Copies the bytes out of the module so they outlive FreeLibrary; any failing step, including
    /// a zero size, throws a Win32Exception built from the last error.
    /// </summary>
    private Byte[] loadResourceAsBytes(IntPtr ptrmod, IntPtr resid, IntPtr type)
    {
        IntPtr foundres = NativeMethods.FindResource(ptrmod, resid, type);
        if (foundres == IntPtr.Zero)
            throw new Win32Exception();

        IntPtr resource = NativeMethods.LoadResource(ptrmod, foundres);
        if (resource == IntPtr.Zero)
            throw new Win32Exception();
        
        IntPtr ptr = NativeMethods.LockResource(resource);
        if (ptr == IntPtr.Zero)
            throw new Win32Exception();

        UInt32 sz = NativeMethods.SizeofResource(ptrmod, foundres);
        if (sz == 0)
            throw new Win32Exception();

        Byte[] arr = new Byte[sz];
        Marshal.Copy(ptr, arr, 0, arr.Length);

        return arr;
    }
    /// <summary>
    /// Returning true keeps EnumResourceNamesEx going to the next group.
    /// </summary>
    private bool enumresnamesproc(IntPtr ptrmod, IntPtr restype, IntPtr resname, IntPtr param)
    {
        byte[] retarr = loadResourceAsBytes(ptrmod, resname, restype);

        // The group directory has its image count at offset 4 and 14-byte entries after a 6-byte
        // header, while the output uses 16-byte entries; with images of 1000 and 2000 bytes, size
        // is 6 + 32 + 3000 = 3038.
        ushort cnticon = BitConverter.ToUInt16(retarr, 4);
        int size = 6 + 16 * cnticon;
        for (int i = 0; i < cnticon; i++)
            size += BitConverter.ToInt32(retarr, 6 + 14 * i + 8);

        using (BinaryWriter bw = new BinaryWriter(new MemoryStream(size)))
        {
            bw.Write(retarr, 0, 6);
            // Image data follows the entry table; in that example the offsets written are 38 and
            // 1038.
            int voffset = 6 + 16 * cnticon;
            for (int i = 0; i < cnticon; i++)
            {
                // The last two bytes of each source entry name the icon resource whose bytes are
                // appended.
                ushort nid = BitConverter.ToUInt16(retarr, 6 + 14 * i + 12);
                Byte[] resarr = loadResourceAsBytes(ptrmod, (IntPtr)nid, RT_ICON);
                bw.Seek(6 + 16 * i, SeekOrigin.Begin);
                // Keeps the first 8 entry bytes, then writes the loaded length and data offset in
                // place of the resource id, widening the entry to 16 bytes.
                bw.Write(retarr, 6 + 14 * i, 8);
                bw.Write(resarr.Length);
                bw.Write(voffset);
                bw.Seek(voffset, SeekOrigin.Begin);
                bw.Write(resarr, 0, resarr.Length);
                voffset += resarr.Length;
            }

            _group.Add(((MemoryStream)bw.BaseStream).ToArray());
        }
            
        return true;
    }
    private void extract_bits()
    {
        IntPtr ptrmod = NativeMethods.LoadLibraryEx(_filen, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);
        if (ptrmod == IntPtr.Zero)
            throw new Exception("Unable to load the icon file.");
        NativeMethods.EnumResourceNamesExDelegate enumlib = new NativeMethods.EnumResourceNamesExDelegate(enumresnamesproc);

        try
        {
            NativeMethods.EnumResourceNamesEx(ptrmod, RT_GROUP_ICON, enumlib, IntPtr.Zero);
        }
        finally
        {
            if (ptrmod != IntPtr.Zero)
                NativeMethods.FreeLibrary(ptrmod);
        }
    }
    private List<IconImage> sizefromarray(Byte[] iconarray)
    {
        List<IconImage> lstszret = new List<IconImage>();
        // Reads each 16-byte entry of the layout built by enumresnamesproc: bit count at entry
        // offset 6, length at 8, data offset at 12.
        ushort cnticon = BitConverter.ToUInt16(iconarray, 4);
        for (int i = 0; i < cnticon; i++)
        {
            int sizecurico = BitConverter.ToInt32(iconarray, 6 + 16 * i + 8);
            int voffset = BitConverter.ToInt32(iconarray, 6 + 16 * i + 12);
            ushort bitCount = BitConverter.ToUInt16(iconarray, 6 + 16 * i + 6);

            using (BinaryWriter bw = new BinaryWriter(new MemoryStream()))
            {
                // Data starting with this eight-byte signature goes to Bitmap directly, not
                // through Icon.
                if (iconarray[voffset] == 0x89 && iconarray[voffset + 1] == 0x50 && iconarray[voffset + 2] == 0x4E && iconarray[voffset + 3] == 0x47 && iconarray[voffset + 4] == 0x0D && iconarray[voffset + 5] == 0x0A && iconarray[voffset + 6] == 0x1A && iconarray[voffset + 7] == 0x0A)
                {
                    lstszret.Add(new IconImage(new Bitmap(new MemoryStream(iconarray, voffset, sizecurico)), bitCount));
                    continue;
                }
                // Otherwise a one-image icon file is built: the first four header bytes, a count
                // of 1, the entry's first 12 bytes, and offset 22, the 6-byte header plus one
                // 16-byte entry.
                bw.Write(iconarray, 0, 4);
                bw.Write((short)1);
                bw.Write(iconarray, 6 + 16 * i, 12);
                bw.Write(22); //length of 22 fixed
                //entire icon, i.e. header + bitmap
                bw.Write(iconarray, voffset, sizecurico);
                bw.BaseStream.Position = 0;
                //transform into bitmap
                using (Icon icon = new Icon(bw.BaseStream))
                    lstszret.Add(new IconImage(icon.ToBitmap(), bitCount));
            }
        }
        return lstszret;
    }
    internal byte[] GetImageBytes(int index)
    {
        return _group[index];
    }
    internal Bitmap GetLargestBitmap(int iconindex, Size preferedsize)
    {
        if (iconindex < 0)
            throw new ArgumentOutOfRangeException($"{nameof(iconindex)} can not be a negative integer");

        if (iconindex >= Count)
            throw new ArgumentOutOfRangeException($"{nameof(iconindex)} points to an valid index in array which has {Count} icons");


        // Each call decodes every image of the group into new bitmaps.
        List<IconImage> lstbestfit = sizefromarray(_group[iconindex]);
        IconImage matchedico = null;
        // Keeps whichever image CompareTo ranks above all earlier ones; an empty group leaves none
        // and returns null.
        foreach (IconImage iconsz in lstbestfit)
        {
            if (matchedico == null || iconsz.CompareTo(matchedico) > 0)
                matchedico = iconsz;
        }
        if (matchedico == null)
            return null;
        // All other bitmaps are disposed, so the caller owns only the returned one.
        foreach (IconImage iconsz in lstbestfit)
            if (iconsz != matchedico)
                iconsz.Bitmap.Dispose();
        return matchedico.Bitmap;
    }
}
