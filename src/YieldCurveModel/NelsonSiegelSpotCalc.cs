/*
 * Computes spot rates from the Nelson-Siegel formula, or the Svensson form with a fourth beta and
 * a second tau when the svenson flag is set; setParams reads betas first, then taus, in the counts
 * that init fixed.
 */
using System;

namespace YieldCurveModel {
    public class NelsonSiegelSpotCalc : SpotRateCalculator {
        public double[] m_betas;
        public double[] m_taus;
        private bool m_svenson;
        
        public NelsonSiegelSpotCalc() {
            m_betas = new double[0];
            m_taus = new double[0];
        }

        public void init(double[] betas, double[] taus, bool svenson) {
            m_svenson = svenson;
            m_betas = new double[betas.Length];
            for (int i = 0; i < betas.Length; i++) {
                m_betas[i] = betas[i];
            }
            m_taus = new double[taus.Length];
            for (int i = 0; i < taus.Length; i++) {
                m_taus[i] = taus[i];
            }

        }

        public double getModelPenalty(double[] Y) {
            // Adds no smoothness penalty, so the penalty coefficient has no effect for this model.
            return 0;
        }

        public void setParams(double[] parameters) {
            int counter = 0;
            for (int i = 0; i < m_betas.Length; i++) {
                m_betas[i] = parameters[counter++];
            }
            for (int i = 0; i < m_taus.Length; i++) {
                m_taus[i] = parameters[counter++];
            }
        }
        public double getSpot(double timeDiffInYears) {
            return s(timeDiffInYears);
        }
        public double s(double m) {
            double retVal = m_betas[0];
            // Example: m = 1, tau = 1, betas {0.05, -0.02, 0.01}: e^-1 ≈ 0.368, the slope factor
            // is 0.632, and the spot is 0.05 - 0.0126 + 0.0026 = 0.04.
            double partA = m / m_taus[0];
            double expPartA = Math.Exp(-partA);
            retVal += m_betas[1] * ((1 - expPartA) / partA);
            retVal += m_betas[2] * ((1 - expPartA) / partA - expPartA);
            if (m_svenson) {
                double partB = m / m_taus[1];
                double expPartB = Math.Exp(-partB);
                retVal += m_betas[3] * ((1 - expPartB) / partB - expPartB);
            }
            return retVal;
        }
    }
}
