// Stand-in for Google's Admin SDK Directory client (Google.Apis.Admin.Directory.directory_v1), which is not
// served here. Only the requests and fields that the product calls; HTTP, JSON and errors are the served
// Google.Apis library's. The base URI comes from the initializer, so a setting can point it at the local
// Google stand-in server (stubs/google_server.py).
using System.Collections.Generic;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class DirectoryService : BaseClientService
    {
        public DirectoryService(Initializer initializer) : base(initializer)
        {
            Chromeosdevices = new ChromeosdevicesResource(this);
            Users = new UsersResource(this);
            Customers = new CustomersResource(this);
            Domains = new DomainsResource(this);
            Orgunits = new OrgunitsResource(this);
        }

        public override string Name => "admin";
        public override string BaseUri => BaseUriOverride ?? "https://admin.googleapis.com/";
        public override string BasePath => "";
        public override IList<string> Features => new string[0];

        public virtual ChromeosdevicesResource Chromeosdevices { get; }
        public virtual UsersResource Users { get; }
        public virtual CustomersResource Customers { get; }
        public virtual DomainsResource Domains { get; }
        public virtual OrgunitsResource Orgunits { get; }
    }

    public abstract class DirectoryBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        private readonly string _method;
        private readonly string _path;
        private readonly object _body;

        protected DirectoryBaseServiceRequest(IClientService service, string httpMethod, string restPath, object body = null)
            : base(service)
        {
            _method = httpMethod;
            _path = restPath;
            _body = body;
            InitParameters();
        }

        public override string HttpMethod => _method;
        public override string RestPath => _path;
        /// <summary>
        /// Yields the resource and class names, such as "chromeosdevices.List", where the generated
        /// Google client returns the method name alone, such as "list".
        /// </summary>
        public override string MethodName => GetType().DeclaringType.Name.Replace("Resource", "").ToLower() + "." + GetType().Name.Replace("Request", "");
        protected override object GetBody() => _body;

        protected void AddParameter(string name, string type, bool required = false)
        {
            RequestParameters.Add(name, new Parameter { Name = name, ParameterType = type, IsRequired = required });
        }

        /// <summary>
        /// Registers only the parameters marked on the request's own properties, with no default
        /// values or patterns. The generated Google client also registers standard ones such as
        /// alt, fields, key and prettyPrint.
        /// </summary>
        protected override void InitParameters()
        {
            base.InitParameters();
            foreach (var property in GetType().GetProperties())
            {
                foreach (RequestParameterAttribute a in property.GetCustomAttributes(typeof(RequestParameterAttribute), false))
                {
                    AddParameter(a.Name, a.Type == RequestParameterType.Path ? "path" : "query", a.Type == RequestParameterType.Path);
                }
            }
        }
    }

    public class ChromeosdevicesResource
    {
        private const string DevicesPath = "admin/directory/v1/customer/{customerId}/devices/chromeos";
        private readonly IClientService _service;
        public ChromeosdevicesResource(IClientService service) { _service = service; }

        public virtual ListRequest List(string customerId) => new ListRequest(_service, customerId);
        public virtual MoveDevicesToOuRequest MoveDevicesToOu(ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath) =>
            new MoveDevicesToOuRequest(_service, body, customerId, orgUnitPath);
        public virtual UpdateRequest Update(ChromeOsDevice body, string customerId, string deviceId) => new UpdateRequest(_service, body, customerId, deviceId);
        public virtual ActionRequest Action(ChromeOsDeviceAction body, string customerId, string resourceId) => new ActionRequest(_service, body, customerId, resourceId);

        public class ListRequest : DirectoryBaseServiceRequest<ChromeOsDevices>
        {
            public ListRequest(IClientService service, string customerId) : base(service, "GET", DevicesPath) { CustomerId = customerId; }

            [RequestParameter("customerId", RequestParameterType.Path)] public virtual string CustomerId { get; private set; }
            [RequestParameter("maxResults", RequestParameterType.Query)] public virtual int? MaxResults { get; set; }
            [RequestParameter("orgUnitPath", RequestParameterType.Query)] public virtual string OrgUnitPath { get; set; }
            [RequestParameter("includeChildOrgunits", RequestParameterType.Query)] public virtual bool? IncludeChildOrgunits { get; set; }
            [RequestParameter("orderBy", RequestParameterType.Query)] public virtual OrderByEnum? OrderBy { get; set; }
            [RequestParameter("projection", RequestParameterType.Query)] public virtual ProjectionEnum? Projection { get; set; }
            [RequestParameter("sortOrder", RequestParameterType.Query)] public virtual SortOrderEnum? SortOrder { get; set; }
            [RequestParameter("query", RequestParameterType.Query)] public virtual string Query { get; set; }
            [RequestParameter("pageToken", RequestParameterType.Query)] public virtual string PageToken { get; set; }

            /// <summary>
            /// Only serialNumber and ascending order are offered here; the Google client's enums
            /// also list other sort fields and DESCENDING.
            /// </summary>
            public enum OrderByEnum { [StringValue("serialNumber")] SerialNumber }
            public enum ProjectionEnum { [StringValue("BASIC")] BASIC, [StringValue("FULL")] FULL }
            public enum SortOrderEnum { [StringValue("ASCENDING")] ASCENDING }
        }

        public class MoveDevicesToOuRequest : DirectoryBaseServiceRequest<string>
        {
            public MoveDevicesToOuRequest(IClientService service, ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath)
                : base(service, "POST", DevicesPath + "/moveDevicesToOu", body) { CustomerId = customerId; OrgUnitPath = orgUnitPath; }

            [RequestParameter("customerId", RequestParameterType.Path)] public virtual string CustomerId { get; private set; }
            [RequestParameter("orgUnitPath", RequestParameterType.Query)] public virtual string OrgUnitPath { get; private set; }
        }

        public class UpdateRequest : DirectoryBaseServiceRequest<ChromeOsDevice>
        {
            public UpdateRequest(IClientService service, ChromeOsDevice body, string customerId, string deviceId)
                : base(service, "PUT", DevicesPath + "/{deviceId}", body) { CustomerId = customerId; DeviceId = deviceId; }

            [RequestParameter("customerId", RequestParameterType.Path)] public virtual string CustomerId { get; private set; }
            [RequestParameter("deviceId", RequestParameterType.Path)] public virtual string DeviceId { get; private set; }
        }

        public class ActionRequest : DirectoryBaseServiceRequest<string>
        {
            public ActionRequest(IClientService service, ChromeOsDeviceAction body, string customerId, string resourceId)
                : base(service, "POST", DevicesPath + "/{resourceId}/action", body) { CustomerId = customerId; ResourceId = resourceId; }

            [RequestParameter("customerId", RequestParameterType.Path)] public virtual string CustomerId { get; private set; }
            [RequestParameter("resourceId", RequestParameterType.Path)] public virtual string ResourceId { get; private set; }
        }
    }

    public class UsersResource
    {
        private readonly IClientService _service;
        public UsersResource(IClientService service) { _service = service; }

        public virtual ListRequest List() => new ListRequest(_service);
        public virtual UpdateRequest Update(User body, string userKey) => new UpdateRequest(_service, body, userKey);

        public class ListRequest : DirectoryBaseServiceRequest<Data.Users>
        {
            public ListRequest(IClientService service) : base(service, "GET", "admin/directory/v1/users") { }

            [RequestParameter("viewType", RequestParameterType.Query)] public virtual ViewTypeEnum? ViewType { get; set; }
            [RequestParameter("customer", RequestParameterType.Query)] public virtual string Customer { get; set; }
            [RequestParameter("maxResults", RequestParameterType.Query)] public virtual int? MaxResults { get; set; }
            [RequestParameter("orderBy", RequestParameterType.Query)] public virtual OrderByEnum? OrderBy { get; set; }
            [RequestParameter("projection", RequestParameterType.Query)] public virtual ProjectionEnum? Projection { get; set; }
            [RequestParameter("query", RequestParameterType.Query)] public virtual string Query { get; set; }
            [RequestParameter("pageToken", RequestParameterType.Query)] public virtual string PageToken { get; set; }

            /// <summary>
            /// These enums hold one or two values each, where the Google client also offers
            /// domain_public, other sort fields such as givenName, and the custom projection.
            /// </summary>
            public enum ViewTypeEnum { [StringValue("admin_view")] AdminView }
            public enum OrderByEnum { [StringValue("email")] Email }
            public enum ProjectionEnum { [StringValue("basic")] Basic, [StringValue("full")] Full }
        }

        public class UpdateRequest : DirectoryBaseServiceRequest<User>
        {
            public UpdateRequest(IClientService service, User body, string userKey)
                : base(service, "PUT", "admin/directory/v1/users/{userKey}", body) { UserKey = userKey; }

            [RequestParameter("userKey", RequestParameterType.Path)] public virtual string UserKey { get; private set; }
        }
    }

    public class CustomersResource
    {
        private readonly IClientService _service;
        public CustomersResource(IClientService service) { _service = service; }

        public virtual GetRequest Get(string customerKey) => new GetRequest(_service, customerKey);

        public class GetRequest : DirectoryBaseServiceRequest<Customer>
        {
            public GetRequest(IClientService service, string customerKey)
                : base(service, "GET", "admin/directory/v1/customers/{customerKey}") { CustomerKey = customerKey; }

            [RequestParameter("customerKey", RequestParameterType.Path)] public virtual string CustomerKey { get; private set; }
        }
    }

    public class DomainsResource
    {
        private readonly IClientService _service;
        public DomainsResource(IClientService service) { _service = service; }

        public virtual ListRequest List(string customer) => new ListRequest(_service, customer);

        public class ListRequest : DirectoryBaseServiceRequest<Domains2>
        {
            public ListRequest(IClientService service, string customer)
                : base(service, "GET", "admin/directory/v1/customer/{customer}/domains") { Customer = customer; }

            [RequestParameter("customer", RequestParameterType.Path)] public virtual string Customer { get; private set; }
        }
    }

    public class OrgunitsResource
    {
        private const string OrgunitsPath = "admin/directory/v1/customer/{customerId}/orgunits";
        private readonly IClientService _service;
        public OrgunitsResource(IClientService service) { _service = service; }

        public virtual GetRequest Get(string customerId, string orgUnitPath) => new GetRequest(_service, customerId, orgUnitPath);
        public virtual ListRequest List(string customerId) => new ListRequest(_service, customerId);

        public class GetRequest : DirectoryBaseServiceRequest<OrgUnit>
        {
            public GetRequest(IClientService service, string customerId, string orgUnitPath)
                : base(service, "GET", OrgunitsPath + "/{+orgUnitPath}") { CustomerId = customerId; OrgUnitPath = orgUnitPath; }

            [RequestParameter("customerId", RequestParameterType.Path)] public virtual string CustomerId { get; private set; }
            [RequestParameter("orgUnitPath", RequestParameterType.Path)] public virtual string OrgUnitPath { get; private set; }
        }

        public class ListRequest : DirectoryBaseServiceRequest<OrgUnits>
        {
            public ListRequest(IClientService service, string customerId) : base(service, "GET", OrgunitsPath) { CustomerId = customerId; }

            [RequestParameter("customerId", RequestParameterType.Path)] public virtual string CustomerId { get; private set; }
            [RequestParameter("orgUnitPath", RequestParameterType.Query)] public virtual string OrgUnitPath { get; set; }
            [RequestParameter("type", RequestParameterType.Query)] public virtual TypeEnum? Type { get; set; }

            /// <summary>
            /// Only all is offered here; the Google client also has children and
            /// allIncludingParent.
            /// </summary>
            public enum TypeEnum { [StringValue("all")] All }
        }
    }
}

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    /// <summary>
    /// Maps only these JSON fields, so any other field in a response is ignored on reading, while
    /// the Google class maps many more, such as lastSync and macAddress.
    /// </summary>
    public class ChromeOsDevice
    {
        [JsonProperty("deviceId")] public virtual string DeviceId { get; set; }
        [JsonProperty("serialNumber")] public virtual string SerialNumber { get; set; }
        [JsonProperty("status")] public virtual string Status { get; set; }
        [JsonProperty("orgUnitPath")] public virtual string OrgUnitPath { get; set; }
        [JsonProperty("annotatedAssetId")] public virtual string AnnotatedAssetId { get; set; }
        [JsonProperty("annotatedLocation")] public virtual string AnnotatedLocation { get; set; }
        [JsonProperty("annotatedUser")] public virtual string AnnotatedUser { get; set; }
        [JsonProperty("notes")] public virtual string Notes { get; set; }
    }

    public class ChromeOsDevices
    {
        [JsonProperty("chromeosdevices")] public virtual IList<ChromeOsDevice> Chromeosdevices { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    }

    public class ChromeOsMoveDevicesToOu
    {
        [JsonProperty("deviceIds")] public virtual IList<string> DeviceIds { get; set; }
    }

    public class ChromeOsDeviceAction
    {
        [JsonProperty("action")] public virtual string Action { get; set; }
    }

    public class User
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("primaryEmail")] public virtual string PrimaryEmail { get; set; }
        [JsonProperty("name")] public virtual UserName Name { get; set; }
        [JsonProperty("orgUnitPath")] public virtual string OrgUnitPath { get; set; }
        [JsonProperty("suspended")] public virtual bool? Suspended { get; set; }
    }

    public class UserName
    {
        [JsonProperty("fullName")] public virtual string FullName { get; set; }
    }

    public class Users
    {
        [JsonProperty("users")] public virtual IList<User> UsersValue { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    }

    public class Customer
    {
        [JsonProperty("customerDomain")] public virtual string CustomerDomain { get; set; }
        [JsonProperty("postalAddress")] public virtual CustomerPostalAddress PostalAddress { get; set; }
    }

    public class CustomerPostalAddress
    {
        [JsonProperty("organizationName")] public virtual string OrganizationName { get; set; }
        [JsonProperty("countryCode")] public virtual string CountryCode { get; set; }
    }

    public class Domains
    {
        [JsonProperty("domainName")] public virtual string DomainName { get; set; }
    }

    public class Domains2
    {
        [JsonProperty("domains")] public virtual IList<Domains> Domains { get; set; }
    }

    public class OrgUnit
    {
        [JsonProperty("orgUnitPath")] public virtual string OrgUnitPath { get; set; }
    }

    public class OrgUnits
    {
        [JsonProperty("organizationUnits")] public virtual IList<OrgUnit> OrganizationUnits { get; set; }
    }
}
