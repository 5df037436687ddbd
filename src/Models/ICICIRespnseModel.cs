using Newtonsoft.Json;
using System.Web;

namespace DQR_API.Models
{
}
