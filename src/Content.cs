/*
 * Plain data holder for a parking charge: lot, charge rule, entry and exit times, amount.
 */
using System;

namespace PakingVideo_ParkingCharge {
	public class Content {
		public int ParkingLotID { get; set; }

		public int ChargeRuleID { get; set; }

		public DateTime InTime { get; set; }

		public DateTime OutTime { get; set; }

		public decimal AmountMoney { get; set; }
	}
}
