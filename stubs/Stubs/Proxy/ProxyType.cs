// Stand-in for the proxy library's proxy kind enumeration (Yove.Proxy). Only the kind the program
// passes is defined.

namespace Yove.Proxy;

public enum ProxyType
{
    Socks5,
}
