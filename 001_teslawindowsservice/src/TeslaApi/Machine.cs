/*
 * Reply to the state update; its id goes into log paths and into the shortcut's target.
 */
namespace tesla_windows_service.TeslaApi
{
    class Machine
    {
        public int id { get; set; }

        public Machine()
        {
            
        }
    }
}
