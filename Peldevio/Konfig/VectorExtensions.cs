using Peldevio.ossExaktXml;
using Newtonsoft.Json.Linq;
using CyreTro.Xapp;
using System;

namespace Peldevio.Konfig
{
    public static class VectorExtensions
    {
        private const string kXFieldName = "X";
        private const string kYFieldName = "Y";
        private const string kZFieldName = "Z";

        /// <summary>
        /// Convert VectorNullable to JSON
        /// </summary>
        /// <param name="aVector"></param>
        /// <returns>JsonObject holding the members of the VectorNullable that are non-null</returns>
        public static JsonObject ToJson(this VectorNullable aVector)
        {
            JsonObject ret = new JsonObject();

            if (aVector != null)
            {
                if (aVector.X.HasValue)
                {
                    ret.Add(kXFieldName, new JsonValueDouble(aVector.X.Value));
                }
                if (aVector.Y.HasValue)
                {
                    ret.Add(kYFieldName, new JsonValueDouble(aVector.Y.Value));
                }
                if (aVector.Z.HasValue)
                {
                    ret.Add(kZFieldName, new JsonValueDouble(aVector.Z.Value));
                }
            }

            return ret;
        }

        /// <summary>
        /// Convert JSON Value to VectorNullable
        /// </summary>
        /// <param name="aJson"></param>
        /// <returns>VectorNullable created from the JSON, with members set that were available in the JSON</returns>
        public static VectorNullable ToVectorNullable(this JToken aJson)
        {
            if (aJson.HasValues)
            {
                VectorNullable ret = new VectorNullable();
                if (aJson[kXFieldName] != null) ret.X = DoubleConverter.ToDouble(aJson[kXFieldName].Value<string>());
                if (aJson[kYFieldName] != null) ret.Y = DoubleConverter.ToDouble(aJson[kYFieldName].Value<string>());
                if (aJson[kZFieldName] != null) ret.Z = DoubleConverter.ToDouble(aJson[kZFieldName].Value<string>());
                return ret;
            }
            else
            {
                return new VectorNullable();
            }
        }

        /// <summary>
        /// Convert ossExaktXml.Vector to VectorNullable
        /// </summary>
        /// <param name="aVector"></param>
        /// <returns></returns>
        public static VectorNullable ToVectorNullable(this Vector aVector)
        {
            if (aVector == null)
            {
                return null;
            }
            return new VectorNullable() { X = aVector.X, Y = aVector.Y, Z = aVector.Z };
        }

        /// <summary>
        /// Convert VectorNullable to ossExaktXml.Vector
        /// </summary>
        /// <param name="aVector"></param>
        /// <returns></returns>
        public static Vector ToVector(this VectorNullable aVector)
        {
            return new Vector() { X = aVector.X.Value, Y = aVector.Y.Value, Z = aVector.Z.Value };
        }
    }
}
