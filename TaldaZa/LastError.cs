/*
 * Collects status or HResult codes and messages from a plain message, an HTTP response or an
 * exception chain, and exposes the latest code and message.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace TaldaZa
{
	/*
	 * This class holds codes and messages from HTTP responses and exceptions.
	 */
	public sealed class LastError
	{
		public bool IsWarning;

		public int LastCode { get =>	(codes.Count > 0) ? codes.Last() : -1; }

		/// <summary>
		/// With codes present, the newest message is paired with the newest code, so an HTTP body
		/// message shows with the status code.
		/// </summary>
		public string LastMessage { get =>	(codes.Count > 0) ?
										$"{messages.Last()} ({codes.Last()})" :
										messages.First();
		}

		List<int> codes = new List<int>();

		List<string> messages = new List<string>();

		public LastError(string message)
		{
			this.messages.Add(message);
		}

		public LastError(HttpResponseMessage response)
		{
			this.codes.Add((int)response.StatusCode);
			this.messages.Add(response.ReasonPhrase);
			try
			{
				string body = response.Content?.ReadAsStringAsync().Result;
				if(!String.IsNullOrEmpty(body))
				{
					// The body is expected to be JSON with a "message" field; any parse failure
					// leaves only the reason phrase.
					dynamic content = JsonConvert.DeserializeObject(body);
					body = content.message;
					if (!String.IsNullOrEmpty(body))
					{
						this.messages.Add(body);
					}
				}
			}
			catch { }
		}

		public LastError(Exception ex)
		{
			this.codes.Add(ex.HResult);
			this.messages.Add(ex.Message);
			// Walks to the innermost exception, which becomes the last entry.
			while (ex.InnerException != null)
			{
				ex = ex.InnerException;
				this.codes.Add(ex.HResult);
				this.messages.Add(ex.Message);
			}
		}
	}
}
