using System.Collections.ObjectModel;


namespace FirmwareDownloader
{
    /// <summary>
    /// The window's DataContext. The Log tab binds to ConsoleOutput, so every line that
    /// DebugMessage and UartConsoleRecv add or remove shows up there.
    /// </summary>
    public class ConsoleContent
    {
        public ObservableCollection<string> ConsoleOutput { get; } = new ObservableCollection<string>();
    }
}
