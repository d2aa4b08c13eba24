// Stand-in for the host's RevitAPI.dll: one public type for the example to use.
namespace RevitAPI
{
    public class Application
    {
    }
}
