/*
 * Transfer type choice: automatic, ASCII or binary, numbered from zero.
 */
namespace Veltario.Ftp
{
	public enum TransferModes
	{
		Auto = 0,
		Ascii = 1,
		Binary = 2
	}
}
