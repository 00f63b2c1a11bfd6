/*
 * Printer text encodings are numbered from one, so EstEurope implicitly takes two.
 */
namespace Custom.GarraTo.PrinterCodePages
{
    public enum EncodingTypeEnum
    {
        Standard = 1,
        EstEurope
    }
}
