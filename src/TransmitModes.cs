/*
 * Direction of a transfer: download (0) or upload (1).
 */
namespace Veltario.Ftp
{
	public enum TransmitModes
	{
		Download = 0,
		Upload = 1
	}
}
