/*
 * Lists the kinds of clipboard content the program distinguishes.
 */
using System.IO;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Security.AccessControl;
using System.Security.Principal;

namespace AlarmDisk
{
	public enum ClipType
	{
		File,
		Text,
		Audio,
		Image,
		RTF,
		SymbolicLink
	}
}
