using System;
using Xunit;

namespace PakingVideo_ParkingCharge.Tests
{
    public class PricingTests : DbTest
    {
        [Fact]
        public void TotalAmountPricesThePeriodUnderTheRule()
        {
            var rule = AddRule(1, TimeRule(15, 20, 2, 60));
            var entry = AddEntry("粤A10001", Today.AddHours(10), 1);

            decimal fee = new HolidaysMoney().GetTotalAmount(entry, Today.AddHours(10), Today.AddHours(13), rule, 0);

            Assert.Equal(6m, fee);
        }
    }
}
