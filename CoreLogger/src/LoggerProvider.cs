namespace Core.Logger
{
    using System;

    /// <summary>
    /// Класс LoggerProvider
    /// </summary>
    /// <typeparam name="T">Тип логгера</typeparam>
    /// <typeparam name="TConfig">Тип конфигурации</typeparam>
    public abstract class LoggerProvider<T, TConfig> : ILogger
        where T : ILogger
        where TConfig : class, ILoggerConfiguration
    {
        /// <summary>
        ///     Логгер
        /// </summary>
        protected abstract T Logger { get; set; }

        /// <summary>
        ///     Инициализация
        /// </summary>
        /// <param name="configuration">Конфигурация</param>
        public abstract void Init(TConfig configuration);

        /// <summary>
        ///     Фатальная ошибка
        /// </summary>
        /// <param name="exception">Исключение</param>
        /// <param name="memberName">Имя элемента класса</param>
        /// <param name="sourceFilePath">Путь к исходному файлу</param>
        /// <param name="sourceLineNumber">Номер строки головного файла</param>
        public void Fatal(
            Exception exception,
            string memberName = "",
            string sourceFilePath = "",
            int sourceLineNumber = 0)
        {
            // Forwards unchanged. The caller-info values come from LoggerService, whose parameters
            // carry the Caller attributes, so a direct call here gets empty strings and 0 unless
            // the caller supplies them.
            this.Logger.Fatal(exception, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        ///     Ошибка
        /// </summary>
        /// <param name="exception">Исключение</param>
        /// <param name="message">Сообщение</param>
        /// <param name="memberName">Имя элемента класса</param>
        /// <param name="sourceFilePath">Путь к исходному файлу</param>
        /// <param name="sourceLineNumber">Номер строки головного файла</param>
        public void Error(
            Exception exception,
            string message = "",
            string memberName = "",
            string sourceFilePath = "",
            int sourceLineNumber = 0)
        {
            // Message defaults to an empty string, not null, so the wrapped logger receives ""
            // when none is given.
            this.Logger.Error(exception, message, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        ///     Информация
        /// </summary>
        /// <param name="message">Сообщение</param>
        /// <param name="memberName">Имя элемента класса</param>
        /// <param name="sourceFilePath">Путь к исходному файлу</param>
        /// <param name="sourceLineNumber">Номер строки головного файла</param>
        public void Info(string message,
            string memberName = "",
            string sourceFilePath = "",
            int sourceLineNumber = 0)
        {
            // Same forwarding rule as Fatal: this class adds no caller information and does no
            // filtering of its own.
            this.Logger.Info(message, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        ///     Освобождает все ресурсы, занятые объектом <see cref="LoggerProvider{T, TConfig}"/>.
        /// </summary>
        public void Dispose()
        {
            // Disposes the wrapped logger. Nothing here removes the provider from LoggerService,
            // so it can still receive calls after this.
            this.Logger.Dispose();
        }
    }
}
