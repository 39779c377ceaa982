// Replacement booking server: request plumbing (JSON bodies whatever the content type, the "response" envelope, JWT-shaped tokens).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Server
{
	/// <summary>Typed reads of JSON members: a member of another type reads as null.</summary>
	public static class J
	{
		public static JsonNode Get(JsonObject o, string key)
		{
			if (o == null || !o.TryGetPropertyValue(key, out JsonNode node))
				return null;
			return node;
		}

		public static bool Has(JsonObject o, string key)
		{
			return o != null && o.ContainsKey(key);
		}

		private static JsonValueKind Kind(JsonNode node)
		{
			return node == null ? JsonValueKind.Null : node.GetValueKind();
		}

		public static string Str(JsonObject o, string key)
		{
			JsonNode n = Get(o, key);
			return Kind(n) == JsonValueKind.String ? n.GetValue<string>() : null;
		}

		public static double? Num(JsonObject o, string key)
		{
			JsonNode n = Get(o, key);
			return Kind(n) == JsonValueKind.Number ? n.GetValue<double>() : (double?)null;
		}

		public static int? Int(JsonObject o, string key)
		{
			double? d = Num(o, key);
			return d == null ? (int?)null : (int)Math.Round(d.Value);
		}

		public static bool? Bool(JsonObject o, string key)
		{
			JsonNode n = Get(o, key);
			JsonValueKind k = Kind(n);
			if (k == JsonValueKind.True) return true;
			if (k == JsonValueKind.False) return false;
			return null;
		}

		public static JsonObject Obj(JsonObject o, string key)
		{
			return Get(o, key) as JsonObject;
		}

		public static JsonArray Arr(JsonObject o, string key)
		{
			return Get(o, key) as JsonArray ?? new JsonArray();
		}

		public static double Round2(double value)
		{
			return Math.Round(value, 2, MidpointRounding.AwayFromZero);
		}
	}

	public class Call
	{
		public HttpContext Context;
		public byte[] RawBody;
		public JsonObject Body = new JsonObject();
		public Account User;
		public int Id;

		public string Query(string name)
		{
			return Context.Request.Query[name].ToString();
		}
	}

	public class Reply
	{
		public int Status = 200;
		public JsonNode Payload;
		public byte[] Raw;
		public string ContentType;

		public static Reply Ok(JsonNode payload = null)
		{
			return new Reply { Payload = payload ?? new JsonObject() };
		}

		/// <summary>An error: a non-200 status and {"response":{"code":N}}.</summary>
		public static Reply Error(int status, int code)
		{
			return new Reply { Status = status, Payload = new JsonObject { ["code"] = code } };
		}

		public static Reply Bytes(int status, byte[] data, string contentType)
		{
			return new Reply { Status = status, Raw = data ?? new byte[0], ContentType = contentType };
		}

		/// <summary>A bare JSON body, for the Maps web services which have no envelope.</summary>
		public static Reply Bare(JsonNode body)
		{
			return new Reply { Raw = Encoding.UTF8.GetBytes(body.ToJsonString(Api.JsonOptions)), ContentType = "application/json; charset=utf-8" };
		}
	}

	public static class Api
	{
		/// <summary>Accents and symbols written as they are, not as \u escapes.</summary>
		public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

		private static readonly byte[] TokenKey = RandomNumberGenerator.GetBytes(32);

		#region Token

		private static string Base64Url(byte[] data)
		{
			return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		}

		private static byte[] FromBase64Url(string text)
		{
			string s = text.Replace('-', '+').Replace('_', '/');
			s += new string('=', (4 - s.Length % 4) % 4);
			return Convert.FromBase64String(s);
		}

		/// <summary>A JWT (HS256) whose payload carries the account id, its role and an int exp.</summary>
		public static string IssueToken(Account account)
		{
			string header = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
			int now = Store.Now();
			var claims = new JsonObject { ["sub"] = account.Id, ["role"] = account.Role, ["iat"] = now, ["exp"] = now + Store.TokenLifetimeSeconds };
			string payload = Base64Url(Encoding.UTF8.GetBytes(claims.ToJsonString()));
			string signature = Base64Url(HMACSHA256.HashData(TokenKey, Encoding.UTF8.GetBytes(header + "." + payload)));
			return header + "." + payload + "." + signature;
		}

		/// <summary>The account of a valid, unexpired token; null otherwise.</summary>
		public static Account CheckToken(string token)
		{
			try
			{
				if (string.IsNullOrEmpty(token))
					return null;
				string[] parts = token.Split('.');
				if (parts.Length != 3)
					return null;
				string expected = Base64Url(HMACSHA256.HashData(TokenKey, Encoding.UTF8.GetBytes(parts[0] + "." + parts[1])));
				if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(parts[2])))
					return null;
				JsonObject claims = JsonNode.Parse(FromBase64Url(parts[1])).AsObject();
				if ((J.Int(claims, "exp") ?? 0) < Store.Now())
					return null;
				Account account = Store.Account(J.Int(claims, "sub"));
				if (account == null || account.Role != J.Str(claims, "role"))
					return null;
				return account;
			}
			catch (Exception e)
			{
				Console.WriteLine("Api.CheckToken ERROR " + e.Message);
				return null;
			}
		}

		#endregion

		#region Handling

		/// <summary>
		/// Reads the body (parsed as JSON when it is text, whatever its content type), checks the
		/// token when asked, runs the handler under the store lock and writes the reply.
		/// </summary>
		public static async Task Handle(HttpContext context, bool authenticated, bool rawBody, Func<Call, Reply> handler)
		{
			var call = new Call { Context = context };
			Reply reply = null;
			using (var memory = new MemoryStream())
			{
				await context.Request.Body.CopyToAsync(memory);
				call.RawBody = memory.ToArray();
			}
			object idValue = context.Request.RouteValues["id"];
			if (idValue != null)
			{
				int.TryParse(idValue.ToString(), out call.Id);
			}
			string path = context.Request.Method + " " + context.Request.Path;
			if (!rawBody && call.RawBody.Length > 0)
			{
				try
				{
					JsonNode node = JsonNode.Parse(call.RawBody);
					call.Body = node as JsonObject ?? new JsonObject();
				}
				catch (Exception e)
				{
					Console.WriteLine("Api " + path + " bad JSON body: " + e.Message);
					reply = Reply.Error(400, 0);
				}
			}
			if (reply == null)
			{
				lock (Store.Lock)
				{
					if (authenticated)
					{
						call.User = CheckToken(context.Request.Query["token"].ToString());
						if (call.User == null)
							reply = Reply.Error(401, 401);
					}
					if (reply == null)
					{
						try
						{
							Dispatch.Run();
							reply = handler(call);
							Dispatch.Run();
						}
						catch (Exception e)
						{
							Console.WriteLine("Api " + path + " ERROR " + e);
							reply = Reply.Error(500, 0);
						}
					}
				}
			}
			Console.WriteLine("Api " + path + (call.User != null ? " [" + call.User.Role + " " + call.User.Id + "]" : string.Empty) + " -> " + reply.Status);
			await Write(context, reply);
		}

		public static async Task Write(HttpContext context, Reply reply)
		{
			context.Response.StatusCode = reply.Status;
			if (reply.Raw != null)
			{
				if (reply.ContentType != null)
					context.Response.ContentType = reply.ContentType;
				await context.Response.Body.WriteAsync(reply.Raw, 0, reply.Raw.Length);
				return;
			}
			var envelope = new JsonObject { ["response"] = reply.Payload };
			byte[] data = Encoding.UTF8.GetBytes(envelope.ToJsonString(JsonOptions));
			context.Response.ContentType = "application/json; charset=utf-8";
			await context.Response.Body.WriteAsync(data, 0, data.Length);
		}

		#endregion
	}
}
