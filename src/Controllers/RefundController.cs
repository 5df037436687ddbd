/*
 * Declares an ASP.NET Web API controller class that defines no actions.
 */
using System.Web.Http;
using DQR_API.Models;
using DQR_API.Services;

namespace DQR_API.Controllers
{
    public class RefundController : ApiController
    {
        
    }
}
