// Plain stand-in for IntellimAccess.Api, the Intelli-M Access server's API. The server commands door
// hardware and is not rebuilt: CreateEvent answers with the event as the server would record it, without a network.
using IntellimAccess.Api.Contracts;
using Newtonsoft.Json;

namespace IntellimAccess.Api
{
    public class IntellimAccessApi
    {
        public IntellimAccessApi()
        {
            this.Events = new EventsApi(this);
        }

        public string Hostname { get; set; }

        public bool UseSSL { get; set; }

        public string WebRoot { get; set; }

        public int Port { get; set; }

        public EventsApi Events { get; private set; }
    }

    public class EventsApi
    {
        private IntellimAccessApi _api;

        public EventsApi(IntellimAccessApi api)
        {
            this._api = api;
        }

        public string CreateEvent(NewEventFormData eventData)
        {
            string server = string.Format("{0}://{1}:{2}/{3}", this._api.UseSSL ? "https" : "http", this._api.Hostname, this._api.Port, this._api.WebRoot);
            return JsonConvert.SerializeObject(new
            {
                success = true,
                data = new
                {
                    Server = server,
                    eventData.Username,
                    eventData.Manufacturer,
                    eventData.Device,
                    eventData.Category,
                    eventData.Reason,
                    eventData.Action,
                    eventData.Location
                },
                errorList = string.Empty
            });
        }
    }
}

namespace IntellimAccess.Api.Contracts
{
    public class NewEventFormData
    {
        public NewEventFormData(string username, string password)
        {
            this.Username = username;
            this.Password = password;
        }

        public string Username { get; private set; }

        public string Password { get; private set; }

        public string Manufacturer { get; set; }

        public string Device { get; set; }

        public string Category { get; set; }

        public string Reason { get; set; }

        public string Action { get; set; }

        public string Location { get; set; }
    }
}
