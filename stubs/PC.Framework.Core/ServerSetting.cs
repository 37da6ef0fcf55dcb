// Stand-in for the maker's PC.Framework.Core framework, which can't be had: the server settings the service reads.
namespace PC.Framework.Core;

public class ServerSetting
{
    public HttpSetting Http { get; set; }
}

public class HttpSetting
{
    public string Ip { get; set; }

    public int Port { get; set; }
}
