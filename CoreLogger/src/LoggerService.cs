namespace Core.Logger
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Класс сервиса логов
    /// </summary>
    public static class LoggerService
    {
        #region Members

        /// <summary>
        ///     Всё поставщики логирования
        /// </summary>
        private static readonly List<LoggerProvider<ILogger, ILoggerConfiguration>> Providers =
            new List<LoggerProvider<ILogger, ILoggerConfiguration>>();

        #endregion

        #region Public methods

        /// <summary>
        ///     Добавляет провайдер в список сервиса
        /// </summary>
        /// <typeparam name="T">Логгер-провайдер</typeparam>
        /// <param name="configuration">Конфигурация логгера</param>
        public static void AddLoggerProvider<T>(ILoggerConfiguration configuration = null)
            where T : LoggerProvider<ILogger, ILoggerConfiguration>, new()
        {
            // Unlocked pre-check so that repeat registrations return without taking the lock. It
            // is only a hint; the check inside the lock decides.
            if (IsContains<T>())
                return;

            lock (((ICollection)Providers).SyncRoot)
            {
                // Re-check under the lock: two threads may both pass the first check, and without
                // this both would add a provider of type T.
                if (IsContains<T>())
                    return;

                var provider = new T();

                // Init runs while the lock is held, so a slow Init blocks every logging call. If
                // Init throws, the provider is never added and a later call can try again. A null
                // configuration is passed through as is.
                provider.Init(configuration);

                // At most one instance per type T is kept, and the match uses "is", so a subclass
                // of T already present also counts as T.
                Providers.Add(provider);
            }
        }

        /// <summary>
        ///     Удаляет провайдер из списока сервиса
        /// </summary>
        /// <typeparam name="T">Логгер-провайдер</typeparam>
        public static void RemoveLoggerProvider<T>() where T : LoggerProvider<ILogger, ILoggerConfiguration>, new()
        {
            // Removing an absent type is a silent no-op.
            if (!IsContains<T>())
                return;

            lock (((ICollection)Providers).SyncRoot)
            {
                if (!IsContains<T>())
                    return;

                // Removes every entry that is T or derives from T, and disposes it.
                var removed = Providers.FindAll(r => r is T);
                Providers.RemoveAll(r => r is T);
                removed.ForEach(r => r.Dispose());
            }
        }

        /// <summary>
        ///     Возвращает список провайдеров
        /// </summary>
        /// <returns>Список провайдеров</returns>
        internal static List<LoggerProvider<ILogger, ILoggerConfiguration>> GetProviders()
        {
            lock (((ICollection)Providers).SyncRoot)
            {
                // Returns a copy, so callers can iterate while the list changes; the providers
                // themselves are shared.
                return Providers.ToList();
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        ///     Фатальная ошибка
        /// </summary>
        /// <param name="exception">Исключение</param>
        /// <param name="memberName">Имя элемента класса</param>
        /// <param name="sourceFilePath">Путь к исходному файлу</param>
        /// <param name="sourceLineNumber">Номер строки головного файла</param>
        public static void Fatal(
            Exception exception,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            lock (((ICollection)Providers).SyncRoot)
            {
                // The lock is held for the whole loop, so entries from different threads reach
                // each provider in the same order. An exception from one provider stops the loop,
                // and later providers miss that entry.
                Providers.ForEach(r => r.Fatal(exception, memberName, sourceFilePath, sourceLineNumber));
            }
        }

        /// <summary>
        ///     Ошибка
        /// </summary>
        /// <param name="exception">Исключение</param>
        /// <param name="message">Сообщение</param>
        /// <param name="memberName">Имя элемента класса</param>
        /// <param name="sourceFilePath">Путь к исходному файлу</param>
        /// <param name="sourceLineNumber">Номер строки головного файла</param>
        public static void Error(
            Exception exception,
            string message = "",
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            lock (((ICollection)Providers).SyncRoot)
            {
                // Same locking and failure behaviour as Fatal. The message is not a caller-info
                // parameter, so it keeps its given value or "".
                Providers.ForEach(r => r.Error(exception, message, memberName, sourceFilePath, sourceLineNumber));
            }
        }

        /// <summary>
        ///     Информация
        /// </summary>
        /// <param name="message">Сообщение</param>
        /// <param name="memberName">Имя элемента класса</param>
        /// <param name="sourceFilePath">Путь к исходному файлу</param>
        /// <param name="sourceLineNumber">Номер строки головного файла</param>
        public static void Info(
            string message,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            lock (((ICollection)Providers).SyncRoot)
            {
                // With no providers registered, the entry is dropped silently.
                Providers.ForEach(r => r.Info(message, memberName, sourceFilePath, sourceLineNumber));
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        ///     Проверяет, существует ли данный провайдер в списке сервиса
        /// </summary>
        /// <typeparam name="T">Логгер-провайдер</typeparam>
        /// <returns><c>true</c> - если существует, <c>false</c> - если не существует</returns>
        private static bool IsContains<T>() where T : LoggerProvider<ILogger, ILoggerConfiguration>
        {
            // The lock is re-entrant on the same thread, so calling this from inside the locked
            // blocks above does not deadlock.
            lock (((ICollection)Providers).SyncRoot)
            {
                return Providers.Any(r => r is T);
            }
        }

        #endregion
    }
}
