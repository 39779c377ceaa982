/*
 * Builds company entries, each a code and a name, from System.Json values, leaving fields null
 * when they are missing or not strings.
 */
using System;
using System.Json;
using System.Collections.Generic;

namespace VTCMobile_Core
{
    public class TCompany
    {
        public TCompany()
        {
            Name = null;
            Code = null;
        }

        public string Name { get; set; }
        public string Code { get; set; }

        /**
         * From JSON
         */

        public static TCompany FromJsonObject(JsonObject jsonObject)
        {
            var model = new TCompany();
            if (jsonObject != null)
            {
                // Each field is copied only when it is present and is a JSON string; otherwise it
                // stays null. A null jsonObject gives a company with both fields null.
                if (jsonObject.ContainsKey("code") && jsonObject["code"] != null && jsonObject["code"].JsonType == JsonType.String)
                {
                    model.Code = (string)jsonObject["code"];
                }

                // The name is read from the "nom" key.
                if (jsonObject.ContainsKey("nom") && jsonObject["nom"] != null && jsonObject["nom"].JsonType == JsonType.String)
                {
                    model.Name = (string)jsonObject["nom"];
                }
            }
            return model;
        }

        public static List<TCompany> FromJsonArray(JsonArray jsonArray)
        {
            var list = new List<TCompany>();
            if (jsonArray != null)
            {
                // Null elements are skipped. Any other element is cast to JsonObject, so a
                // non-object element throws out of this method.
                foreach (var item in jsonArray)
                {
                    if (item != null)
                    {
                        var itemObject = (JsonObject)item;
                        if (itemObject != null)
                        {
                            list.Add(TCompany.FromJsonObject(itemObject));
                        }
                    }
                }
            }
            return list;
        }
    }
}
