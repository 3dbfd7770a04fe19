// Stand-in for the Google Calendar v3 client library (not served by any registry here): the
// members the Google Calendar plug-in calls, built on the served Google.Apis request classes so
// that each call is a real HTTP request. GOOGLE_CALENDAR_BASE_URI sets the server's address.
using System;
using System.Collections.Generic;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            CalendarList = new CalendarListResource(this);
            Colors = new ColorsResource(this);
            Events = new EventsResource(this);
        }

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        public override string Name => "calendar";

        public override string BaseUri =>
            Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URI") ?? "https://www.googleapis.com/calendar/v3/";

        public override string BasePath => "calendar/v3/";

        public override IList<string> Features => Array.Empty<string>();

        public virtual CalendarListResource CalendarList { get; }
        public virtual ColorsResource Colors { get; }
        public virtual EventsResource Events { get; }
    }

    public abstract class CalendarBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected CalendarBaseServiceRequest(IClientService service) : base(service) => InitParameters();

        public override string HttpMethod => "GET";
    }

    public class CalendarListResource
    {
        private readonly IClientService service;

        public CalendarListResource(IClientService service) => this.service = service;

        public virtual ListRequest List() => new(service);

        /// <summary>
        /// This request sends no parameters, whereas the library's calendar list request also
        /// accepts pageToken, maxResults and showHidden.
        /// </summary>
        public class ListRequest : CalendarBaseServiceRequest<Data.CalendarList>
        {
            public ListRequest(IClientService service) : base(service)
            {
            }

            public override string MethodName => "list";
            public override string RestPath => "users/me/calendarList";
        }
    }

    public class ColorsResource
    {
        private readonly IClientService service;

        public ColorsResource(IClientService service) => this.service = service;

        public virtual GetRequest Get() => new(service);

        public class GetRequest : CalendarBaseServiceRequest<Data.Colors>
        {
            public GetRequest(IClientService service) : base(service)
            {
            }

            public override string MethodName => "get";
            public override string RestPath => "colors";
        }
    }

    public class EventsResource
    {
        private readonly IClientService service;

        public EventsResource(IClientService service) => this.service = service;

        public virtual ListRequest List(string calendarId) => new(service, calendarId);

        public class ListRequest : CalendarBaseServiceRequest<Data.Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service)
            {
                CalendarId = calendarId;
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; private set; }

            public virtual DateTime? TimeMin { get; set; }

            public virtual DateTime? TimeMax { get; set; }

            [RequestParameter("timeMin", RequestParameterType.Query)]
            public virtual string TimeMinRaw => TimeMin is { } time ? new DateTimeOffset(time).ToString("yyyy-MM-ddTHH:mm:sszzz") : null;

            [RequestParameter("timeMax", RequestParameterType.Query)]
            public virtual string TimeMaxRaw => TimeMax is { } time ? new DateTimeOffset(time).ToString("yyyy-MM-ddTHH:mm:sszzz") : null;

            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public virtual bool? SingleEvents { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            public override string MethodName => "list";
            public override string RestPath => "calendars/{calendarId}/events";

            /// <summary>
            /// Only these five parameters are registered, whereas the library's events list request
            /// also accepts others, such as maxResults, orderBy, q and showDeleted.
            /// </summary>
            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("calendarId", new Parameter { Name = "calendarId", IsRequired = true, ParameterType = "path" });
                RequestParameters.Add("timeMin", new Parameter { Name = "timeMin", IsRequired = false, ParameterType = "query" });
                RequestParameters.Add("timeMax", new Parameter { Name = "timeMax", IsRequired = false, ParameterType = "query" });
                RequestParameters.Add("singleEvents", new Parameter { Name = "singleEvents", IsRequired = false, ParameterType = "query" });
                RequestParameters.Add("pageToken", new Parameter { Name = "pageToken", IsRequired = false, ParameterType = "query" });
            }
        }
    }
}
