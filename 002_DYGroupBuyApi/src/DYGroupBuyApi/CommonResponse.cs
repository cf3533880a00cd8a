/*
 * Generic envelope: data holds the typed payload, and extra holds the shared status block.
 */
namespace DYGroupBuyApi
{ 
    public class CommonResponse<T>
    {
        // 返回主要内容
        public T data { get; set; }
        // 接口的结果码
        public Extra extra { get; set; }
    }
 
}
