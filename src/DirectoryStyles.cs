/*
 * Two listing styles, Unix and MsDos, numbered 0 and 1.
 */
namespace Veltario.Ftp
{
	public enum DirectoryStyles
	{
		Unix = 0,
		MsDos = 1
	}
}
