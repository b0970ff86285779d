using System.IO;
using System.Xml.Serialization;

namespace ACS_Parking.Commons
{
    /// <summary>
    /// 收费类型 (tc_chargerecordinfo.ChargeType)
    /// </summary>
    public enum ChargeType
    {
        Cash = 0,
        BankCard = 1,
        WX = 2,
        AliPay = 3,
        /// <summary>手机App缴费</summary>
        MobilePayment = 4
    }

    /// <summary>
    /// The operator that the host logged in.
    /// </summary>
    public static class OperatorInfo
    {
        public static Model.pb_operator Model_operator { get; set; }
    }

    public static class DeepCopyHelper
    {
        /// <summary>
        /// A copy of the object made through the XML serializer.
        /// </summary>
        public static T DeepCopyWithXmlSerializer<T>(T obj)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, obj);
                stream.Position = 0;
                return (T)serializer.Deserialize(stream);
            }
        }
    }
}
