using log4net;

namespace TPipe.Server
{
    /// <summary>
    /// Класс описывает передаваемые клиентам данные, обрабатываемые по таймеру
    /// </summary>
    internal struct ProgressChangedParams
    {
        /// <summary>
        /// Флаг, отражающий состояние подключения сервера к клиентам
        /// </summary>
        public bool Connected { get; set; }

        /// <summary>
        /// Флаг, отражающий, можно ли добавлять сообщения в очередь на передачу
        /// </summary>
        public bool CanReportMessage { get; set; }

        /// <summary>
        /// Сообщение
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Флаг, отражающий, можно ли тыкать сервер клиентам
        /// </summary>
        public bool CanReportServerUp { get; set; }

        /// <summary>
        /// Тыканье сервера клиентам
        /// </summary>
        public bool ServerUp { get; set; }
    }
}
