/*
 * Body of the log entry that TeslaApi.SetLog posts: a code and extra text.
 */
namespace tesla_windows_service.TeslaApi
{
    class Log
    {
        public string code { get; set; }
        public string extra { get; set; }

        public Log()
        {
        }
    }
}
