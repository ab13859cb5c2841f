namespace Models
{
    /// <summary>
    /// 支付方式（Pay.payway）：1现金 2刷卡 3微信 4支付宝 5转账 6预缴抵扣 7其他
    /// </summary>
    public enum PayInType
    {
        /// <summary>
        /// Numbers are the stored Pay.payway codes, so existing members must not be renumbered.
        /// </summary>
        现金支付 = 1,
        微信支付 = 3,
        转账支付 = 5,
        园区预缴 = 6,
        货到付款 = 7
    }
    /// <summary>
    /// 预缴费类型（RetainerFee.type）
    /// </summary>
    public enum RetainerFeeType
    {
        /// <summary>
        /// 抵扣
        /// </summary>
        Consume = 0
    }
}
