
/*
 * Holds aggregate figures from a run, such as production count, work rates, setup count and times.
 * The delivery-date figures are nullable, so unset ones are left out when written through
 * RenderingResult's JSON settings.
 */
namespace TaldaZa.Models.Rendering
{
    public sealed class BaseResult
    {
        public int Production { get; set; }

        public double WorkRateOfStation { get; set; }

        public double WorkRateOfDevice { get; set; }

        public double Period { get; set; }

        public double Inventories { get; set; }

        public double Worktime { get; set; }

        public int ExecCountOfSetup { get; set; }

        public double Setuptime { get; set; }

        public double? DelayedDeliveryDate { get; set; }

        public double? MarginUpToDeliveryDate { get; set; }

        public double? AbsStabilityOfDeliveryDate { get; set; }

        public double? StabilityOfDeliveryDate { get; set; }

        public int OnTimeDeliveryCount { get; set; }
    }
}
