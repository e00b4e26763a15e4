/*
 * Contract each curve model gives the fitter: spot, parameters, penalty.
 */
namespace YieldCurveModel {
    public interface SpotRateCalculator {
        double getSpot(double timeDiffInYears);
        void setParams(double[] parameters);
        double getModelPenalty(double[] Y);
    }
}
