namespace Core.Logger
{
    using System;

    /// <summary>
    /// Класс LoggerException
    /// </summary>
    public class LoggerException : Exception
    {
        /// <summary>
        ///     Инициализирует новый экземпляр класса <see cref="LoggerException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке, в котором указывается причина возникновения исключения.</param>
        public LoggerException(string message) : base(message)
        {
        }
    }
}
