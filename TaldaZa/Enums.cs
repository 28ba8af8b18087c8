using System.Net.Http;
using System.Security.Claims;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using TaldaZa.Models;


namespace TaldaZa
{
	/// <summary>
	/// The values match the int that the server sends with the ProjectChanged hub event.
	/// </summary>
	public enum ChangedMode
	{

		Created = 0,
		Updated = 1,
		Deleted = 2

	}

	/// <summary>
	/// RequestType is enumeration of possible actions in HTTP
	/// maps to HTTP POST, PUT, GET and DELETE
	/// </summary>
	internal enum RequestType
	{
		/// <summary>
		/// LOGIN is posted to the Token endpoint, and REFRESH is sent as a POST.
		/// </summary>
		LOGIN = 0,
		REFRESH = 1,
		GET = 2,
		PUT = 3,
		POST = 4,
		DELETE = 5


	}


}
