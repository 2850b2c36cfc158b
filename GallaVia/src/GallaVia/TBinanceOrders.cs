/*
 * Holds an exchange order's id, symbol, price and quantity, plus a status object that pairs the
 * Binance.Net order status with the filled quantity.
 */
using Binance.Net.Enums;

namespace GallaVia
{
    public class TBinanceOrders
    {
        public long Id { get; set; }
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        public string Symbol { get; set; }
        public TBinanceOrderStatus Status { get; set; }
    }

    public class TBinanceOrderStatus 
    {
        public OrderStatus Status { get; set; }
        public decimal QuantityFilled { get; set; }
    }
}
