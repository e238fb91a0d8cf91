// Stand-in for System.Net.FtpClient (not served): the same client, handed on to FluentFTP's FtpClient.
namespace System.Net.FtpClient
{
	public class FtpClient : FluentFTP.FtpClient { }
}
