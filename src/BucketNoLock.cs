/*
 * Holds six independent boolean flags, each exposed through a plain read-write property with no
 * checks, events or locking, so callers set and read them directly and nothing here ties one flag
 * to another.
 */
namespace BarcodeScanning
{
    public class BucketNoLock
    {
        /// <summary>
        /// Backing fields start false, as any bool field does, until a caller sets the matching
        /// property.
        /// </summary>
        private bool _BucketNoLock_NO_01;
        private bool _BucketNoLock_NO_02;
        private bool _BucketNoLock_NO_03;
        private bool _BucketNoLock_NO_04;
        private bool _BucketNoLock_NO_05;
        private bool _BucketNoLock_NO_06;
        /// <summary>
        /// Each property reads and writes only its own backing field.
        /// </summary>
        public bool BucketNoLock_NO_01
        {
            get { return this._BucketNoLock_NO_01; }
            set { this._BucketNoLock_NO_01 = value; }
        }
        public bool BucketNoLock_NO_02
        {
            get { return this._BucketNoLock_NO_02; }
            set { this._BucketNoLock_NO_02 = value; }
        }
        public bool BucketNoLock_NO_03
        {
            get { return this._BucketNoLock_NO_03; }
            set { this._BucketNoLock_NO_03 = value; }
        }
        public bool BucketNoLock_NO_04
        {
            get { return this._BucketNoLock_NO_04; }
            set { this._BucketNoLock_NO_04 = value; }
        }
        public bool BucketNoLock_NO_05
        {
            get { return this._BucketNoLock_NO_05; }
            set { this._BucketNoLock_NO_05 = value; }
        }
        public bool BucketNoLock_NO_06
        {
            get { return this._BucketNoLock_NO_06; }
            set { this._BucketNoLock_NO_06 = value; }
        }
    }



}
