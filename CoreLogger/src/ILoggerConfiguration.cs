namespace Core.Logger
{
    /// <summary>
    /// Конфигурация логгера
    /// </summary>
    public interface ILoggerConfiguration
    {
    }
}
