/*
 * Body of the state update, with values such as "on", "off" or "undefined".
 */
namespace tesla_windows_service.TeslaApi
{
    class State
    {
        public string state { get; set; }

        public State()
        {
        }
    }
}
