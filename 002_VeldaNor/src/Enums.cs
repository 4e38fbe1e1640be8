/*
 * Two enums with explicit consecutive values from zero, each ending in a Null member numbered
 * after the others.
 */
namespace VeldaNor
{
    enum Command
    {
        Initiate = 0,
        PrintersList = 1,
        GetPrinterInfo = 2,
        SetPrinter = 3,
        BeginPrint = 4,
        EndPrint = 5,
        CancelPrint = 6,
        TrackPrint = 7,
        Null = 8
    }
    enum DataType
    {
        RawHtml = 0,
        RawText = 1,
        Pdf = 2,
        Null = 3
    }
}
