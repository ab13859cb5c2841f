namespace Models
{
    /// <summary>
    /// 缴费明细摘要：明细编号、缴费项目、项目名称、金额、优惠
    /// </summary>
    public class ap<T1, T2, T3, T4, T5>
    {
        public T1 id { get; }
        public T2 feescale { get; }
        public T3 feescalename { get; }
        public T4 amount { get; }
        public T5 discount { get; }
        public ap(T1 id, T2 feescale, T3 feescalename, T4 amount, T5 discount)
        {
            this.id = id;
            this.feescale = feescale;
            this.feescalename = feescalename;
            this.amount = amount;
            this.discount = discount;
        }
    }
}
