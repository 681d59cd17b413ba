// Stand-in for the ElectronCgi.DotNet NuGet package, which the registry here does not serve.
// Only the members that src/Program.cs calls are here.
namespace ElectronCgi.DotNet
{
    /// <summary>
    /// Builds the Connection that answers the npm client electron-cgi over standard input and output.
    /// </summary>
    public class ConnectionBuilder
    {
        private string _logFilePath;

        /// <summary>
        /// Each request and answer is written to the file at logFilePath; its folder is created.
        /// </summary>
        public ConnectionBuilder WithLogging(string logFilePath)
        {
            _logFilePath = logFilePath;
            return this;
        }

        public Connection Build()
        {
            return new Connection(_logFilePath);
        }
    }
}
