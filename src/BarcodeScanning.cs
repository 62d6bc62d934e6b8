/*
 * Declares a WCF service contract for barcode lookup and bucket assignment, along with the
 * data-contract types its operations exchange. Each operation also reports an ISConnection flag
 * through an out parameter.
 */
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace BarcodeScanning
{
    [ServiceContract]
    public interface IScanning
    {

        /// <summary>
        /// The barcode details come back as a DataTable, with ISConnection set through the out
        /// parameter.
        /// </summary>
        [OperationContract]
        DataTable GetBarcodeInfo(string BarcodeNO,out bool ISConnection);

        [OperationContract]
        void AddBarcodeToBucket(string Barcode, string BucketNo, out bool ISConnection);



        /// <summary>
        /// Each BucketLockType pairs an integer key with a boolean flag.
        /// </summary>
        [OperationContract]
        List<BucketLockType> GetBucketLock(out bool ISConnection);




        [OperationContract]
       void  WriteBucketNo(int BucketNo, out bool ISConnection);

    }

    [DataContract]
    public class BucketLockType
    {
        int intkey = 0;
        /// <summary>
        /// The data contract serializer does not run field initializers, so a message that lacks
        /// BoolValue deserializes it as false rather than true.
        /// </summary>
        bool boolValue = true;

        [DataMember]
        public int IntKey
        {
            get { return intkey; }
            set { intkey = value; }
        }

        [DataMember]
        public bool BoolValue
        {
            get { return boolValue; }
            set { boolValue = value; }
        }
    }

    [DataContract]
    public class CompositeType
    {
        bool boolValue = true;
        string stringValue = "Hello ";

        [DataMember]
        public bool BoolValue
        {
            get { return boolValue; }
            set { boolValue = value; }
        }

        [DataMember]
        public string StringValue
        {
            get { return stringValue; }
            set { stringValue = value; }
        }
    }
}
