/*
 * Holds a raw boarding-pass barcode string, fixed once constructed, plus data and meta objects
 * that other code assigns afterwards.
 */
namespace GateKeeper.BCBPSharp
{
    public class BarcodedBoardingPass
    {
        public BarcodedBoardingPass(string barcodeString)
        {
            BarcodeString = barcodeString;
        }

        public string BarcodeString { get; private set; }

        public BoardingPassData data { get; set; }

        public BoardingPassMetaData meta { get; set; }
    }
}
