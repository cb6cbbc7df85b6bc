/*
 * Pulls icons out of a Windows executable or library's resources without running it.
 * getIcon(fileName, index) maps the module as a data file and walks every group-icon resource. It
 * rebuilds each one into the bytes of a standalone .ico file, then builds an Icon from the group
 * at the requested position. The sized overload passes that icon to Split, which turns a
 * multi-image icon into single-image icons, and keeps the largest one that fits the requested
 * bounds.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Runtime.InteropServices;

namespace Tuner
{
	[SuppressUnmanagedCodeSecurity]
	internal static class IconLib
	{
		/// <summary>
		/// These are the standard Win32 resource type IDs for single icon images and for the icon
		/// groups that list them.
		/// </summary>
		private static readonly IntPtr RT_ICON = (IntPtr)3;
		private static readonly IntPtr RT_GROUP_ICON = (IntPtr)14;

		/// <summary>
		/// Maps the file only as data, so its code is not run while the resources are read.
		/// </summary>
		private const uint LOAD_LIBRARY_AS_DATAFILE = 2;

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool FreeLibrary(IntPtr hModule);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr FindResource(IntPtr hModule, IntPtr lpName, IntPtr lpType);
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr LoadResource(IntPtr hModule, IntPtr hResInfo);
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr LockResource(IntPtr hResData);
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern uint SizeofResource(IntPtr hModule, IntPtr hResInfo);

		[UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Winapi, CharSet = System.Runtime.InteropServices.CharSet.Unicode,
			SetLastError = true)]
		public delegate bool ENUMRESNAMEPROC(IntPtr hModule, IntPtr lpszType, IntPtr lpszName, IntPtr lParam);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool EnumResourceNames(IntPtr hModule, IntPtr lpszType, ENUMRESNAMEPROC lpEnumFunc, IntPtr lParam);

		/// <summary>
		/// Get icon
		/// </summary>
		/// <param name="fileName">file name</param>
		/// <param name="index">index</param>
		/// <param name="width">width</param>
		/// <param name="height">height</param>
		/// <returns>Icon</returns>
		public static Icon getIcon(string fileName, int index, int width, int height)
		{
			// Holds the best fitting image so far; every other split image is disposed so that
			// only the returned icon stays alive.
			Icon resIcon = null;
			try
			{
				using (Icon outerIcon = getIcon(fileName, index))
				{
					if (outerIcon == null) { return null; }
					Icon[] innerIcon = Split(outerIcon);
					foreach (Icon icon in innerIcon)
					{
						if (icon.Width <= width && icon.Height <= height)
						{
							if (resIcon == null)
							{
								resIcon = icon;
							}
							else
							{
								// A candidate replaces the current one only if it is larger on
								// both axes. With a 32x32 limit and images of 16, 32 and 48
								// pixels, 16 is taken, 32 replaces it and 48 is skipped.
								if (resIcon.Width < icon.Width && resIcon.Height < icon.Height)
								{
									resIcon.Dispose();
									resIcon = icon;
								}
								else
								{
									icon.Dispose();
								}
							}
						}
						else
						{
							icon.Dispose();
						}
					}
				}
			}
			catch (Exception exc)
			{
				// Failures are only written to the console; the caller gets whatever icon was
				// chosen before the failure, or null.
				Console.WriteLine(exc.Message);
			}

			return resIcon;
		}


		public static Icon getIcon(string fileName, int index)
		{
			if (fileName == null) { return null; }
			IntPtr hModule = IntPtr.Zero;
			try
			{
				hModule = LoadLibraryEx(fileName, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);
				if (hModule == IntPtr.Zero) { return null; }

				var iconFiles = new List<byte[]>();
				// Called once per group resource. A group entry is 14 bytes: 12 bytes of image
				// details followed by a 2-byte RT_ICON id. A .ico entry keeps the same 12 bytes
				// but ends with a 4-byte file offset instead.
				EnumResourceNames(hModule, RT_GROUP_ICON, (h, t, name, l) =>
				{
					var data = GetDataFromResource(hModule, RT_GROUP_ICON, name);

					//icon header
					int iconCount = BitConverter.ToUInt16(data, 4);
					// The file size is the 6-byte header, plus 16 bytes per entry, plus each
					// image's byte count, which is read at offset 8 of its group entry.
					int len = 6 + 16 * iconCount;

					for (int i = 0; i < iconCount; ++i)
						len += BitConverter.ToInt32(data, 6 + 14 * i + 8);

					using (var dst = new BinaryWriter(new MemoryStream(len)))
					{
						dst.Write(data, 0, 6);

						// For two images, the first image data starts at 6 + 32 = 38.
						int offset = 6 + 16 * iconCount;

						for (int i = 0; i < iconCount; ++i)
						{
							// Writes entry i, then jumps to where its image data belongs; the
							// offset then advances by that image's length.
							dst.Seek(6 + 16 * i, SeekOrigin.Begin);
							dst.Write(data, 6 + 14 * i, 12);
							dst.Write(offset);
							dst.Seek(offset, SeekOrigin.Begin);

							ushort id = BitConverter.ToUInt16(data, 6 + 14 * i + 12);
							var imageData = GetDataFromResource(hModule, RT_ICON, (IntPtr)id);

							dst.Write(imageData, 0, imageData.Length);
							offset += imageData.Length;
						}

						iconFiles.Add(((MemoryStream)dst.BaseStream).ToArray());
					}
					// Returning true continues the enumeration, so every group is collected.
					return true;
				}, IntPtr.Zero);



				// The index counts group resources in the order they were enumerated; an index
				// outside that range gives null.
				if (index < 0 || iconFiles.Count <= index) { return null; }

				using (var dst = new MemoryStream(iconFiles.ElementAt(index)))
				{
					return new Icon(dst);
				}
			}
			finally
			{
				// Runs even when GetDataFromResource throws, so the module handle is always
				// released once it has been loaded.
				if (hModule != IntPtr.Zero)
					FreeLibrary(hModule);
			}
		}

		private static byte[] GetDataFromResource(IntPtr hModule, IntPtr type, IntPtr name)
		{
			// The parameterless Win32Exception reads the last Win32 error that the preceding
			// failed call set.
			IntPtr res = FindResource(hModule, name, type); if (res == IntPtr.Zero) { throw new Win32Exception(); }
			IntPtr resLoad = LoadResource(hModule, res); if (resLoad == IntPtr.Zero) { throw new Win32Exception(); }
			IntPtr resData = LockResource(resLoad); if (resData == IntPtr.Zero) { throw new Win32Exception(); }
			uint size = SizeofResource(hModule, res); if (size == 0) { throw new Win32Exception(); }
			byte[] data = new byte[size];
			// The bytes are copied out because the locked resource memory belongs to the module,
			// which is freed when getIcon ends.
			System.Runtime.InteropServices.Marshal.Copy(resData, data, 0, data.Length);
			return data;
		}

		public static Icon[] Split(Icon icon)
		{
			if (icon == null) return null;

			byte[] OrgData = null;
			using (var dat = new MemoryStream())
			{
				// Saves the icon to get its .ico bytes, whose directory gives each image's size at
				// offset 8 and its data offset at offset 12.
				icon.Save(dat);
				OrgData = dat.ToArray();
			}

			var result = new List<Icon>();
			int iconCount = BitConverter.ToUInt16(OrgData, 4);
			for (int i = 0; i < iconCount; ++i)
			{
				int iconSize = BitConverter.ToInt32(OrgData, 6 + 16 * i + 8);
				int offset = BitConverter.ToInt32(OrgData, 6 + 16 * i + 12);
				// Each output is a one-image .ico: 6 header bytes, one 16-byte entry, then the
				// image. An image of 1000 bytes therefore takes 1022 bytes.
				using (var dst = new BinaryWriter(new MemoryStream(22 + iconSize)))
				{
					dst.Write(OrgData, 0, 4);
					// This overwrites the image count with 1.
					dst.Write((short)1);
					dst.Write(OrgData, 6 + 16 * i, 12);
					// The image data offset is fixed at 22, which is 6 + 16.
					dst.Write(22);
					dst.Write(OrgData, offset, iconSize);

					// Rewinds the stream so that the Icon constructor reads the file from its
					// start.
					dst.BaseStream.Seek(0, SeekOrigin.Begin);
					result.Add(new Icon(dst.BaseStream));
				}
			}

			return result.ToArray();
		}
	}
}
