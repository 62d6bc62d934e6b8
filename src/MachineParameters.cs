/*
 * Holds one read-write connection flag, with no logic behind the property.
 */
namespace BarcodeScanning
{
    public class MachineParameters
    {
        private  bool _isConnection;

        public  bool isConnection
        {
            get { return this._isConnection; }
            set { this._isConnection = value; }
        }

    }
}
