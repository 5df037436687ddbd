using System.Web.Http;

namespace DQR_API
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Every controller declares its routes with [Route] and [RoutePrefix].
            config.MapHttpAttributeRoutes();
        }
    }
}
