/*
 * Proxy choice for outgoing connections: direct, SOCKS4 or SOCKS5.
 */
namespace Veltario.Ftp
{
	public enum ProxyTypes
	{
		None = 0,
		Socks4 = 1,
		Socks5 = 2
	}
}
