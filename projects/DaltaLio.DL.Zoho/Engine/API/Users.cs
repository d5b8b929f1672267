/*
 * Fetches every user of a Zoho CRM account with a single bearer-authenticated GET to the v2 users
 * endpoint. The JSON body is deserialized into a UserRecordsCollection, which yields a list of
 * User objects.
 */
using System.Collections.Generic;
using EVRIVIK.Common;
using static EVRIVIK.Net.Internet.HttpPost;
using EVRIVIK.IO;

namespace DaltaLio.DL.Zoho.Engine.API
{
   public class Users
   {
      #region Private Methods
      private static string GetUsersUrl()
      {
         // The type=AllUsers query asks for every user, not only the default subset.
         return Hosts.Api + "/crm/v2/users?type=AllUsers";
      }
      #endregion
      #region Internal Methods
      internal static List<User> GetUsers(Connection conn)
      {
         using (EVRIVIK.Net.Internet.HttpPost.Connection connection = new EVRIVIK.Net.Internet.HttpPost.Connection())
         {
            // The bearer token comes from the caller's Connection, so conn must already hold a
            // valid token.
            using (Request request = connection.CreateRequest(GetUsersUrl(), "GET", new Request.Options
            {
               BearerAuthentication = true,
               Bearer = conn.Token
            }))
            {
               using (Response response = request.Send())
               {
                  string strJSON = response.ReadString();
                  // An empty body or a failed deserialization returns null rather than an empty
                  // list, so callers must check for null.
                  if (strJSON.IsNullOrEmpty())
                     return null;
                  UserRecordsCollection usersCol = JSON.Deserialize<UserRecordsCollection>(strJSON);
                  if (usersCol == null)
                     return null;
                  // The raw JSON is logged only after it parses successfully.
                  conn.LogResponse("Users.txt", strJSON);
                  return usersCol.users;
               }
            }
         }
      }
      #endregion
      #region Nested Types
      public class User
      {
         /// <summary>
         /// Lowercase property names mirror the JSON keys, which lets the deserializer map them by
         /// name.
         /// </summary>
         public string id { get; set; }
         public string full_name { get; set; }
         public string email { get; set; }
      }
      public class UserRecordsCollection
      {
         public List<User> users { get; set; }
      }
      #endregion
   }
}
