/*
 * Two return-data formats, XML stored as 0 and JSON as 1.
 */
using System.ComponentModel;

namespace WebServiceCore.API
{
    public enum ReturnDataCoding :int
    {
        [Description("Format XML")]
        XML=0,
        [Description("Format JSON")]
        JSON=1
    }
}
