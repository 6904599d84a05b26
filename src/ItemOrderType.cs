/*
 * Finer order item categories, 1 to 8, with 未知 as the zero default.
 */
namespace BRARARIO.Common
{
    public enum ItemOrderType
    {
        未知 = 0,
        诊疗 = 1,
        药品 = 2,
        检验 = 3,
        检查 = 4,
        输血 = 5,
        会诊 = 6,
        文本 = 7,
        手术 = 8
    }
}
