namespace Core.Logger
{
    using System;

    /// <summary>
    /// Логгер
    /// </summary>
    public interface ILogger : IDisposable
    {
        /// <summary>
        ///     Фатальная ошибка
        /// </summary>
        /// <param name="exception">Исключение</param>
        /// <param name="memberName">Имя элемента класса</param>
        /// <param name="sourceFilePath">Путь к исходному файлу</param>
        /// <param name="sourceLineNumber">Номер строки головного файла</param>
        void Fatal(Exception exception, string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0);

        /// <summary>
        ///     Ошибка
        /// </summary>
        /// <param name="exception">Исключение</param>
        /// <param name="message">Сообщение</param>
        /// <param name="memberName">Имя элемента класса</param>
        /// <param name="sourceFilePath">Путь к исходному файлу</param>
        /// <param name="sourceLineNumber">Номер строки головного файла</param>
        void Error(Exception exception, string message = "", string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0);

        /// <summary>
        ///     Информация
        /// </summary>
        /// <param name="message">Сообщение</param>
        /// <param name="memberName">Имя элемента класса</param>
        /// <param name="sourceFilePath">Путь к исходному файлу</param>
        /// <param name="sourceLineNumber">Номер строки головного файла</param>
        void Info(string message, string memberName = "", string sourceFilePath = "", int sourceLineNumber = 0);
    }
}
