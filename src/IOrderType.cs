/*
 * Two-value order category whose numbering is reversed from ItemOrderType, so a cast between them
 * swaps 药品 and 诊疗.
 */
namespace BRARARIO.Common
{
    public enum IOrderType
    {
        药品 = 1,
        诊疗 = 2
    }
}
