/*
 * Models the spot curve from forward rates m_Y set at ascending times m_X and joined linearly. The
 * spot for a maturity is the average of that forward line from m_X[0] up to the maturity, with the
 * last rate held flat beyond the last node. init fixes the node count, and the optimiser then
 * changes only the rates, through setParams.
 */
using System;
using DotNumerics.Optimization;

namespace YieldCurveModel {
 public class FRASpotCalc : SpotRateCalculator {
        public double[] m_X;
        public double[] m_Y;

        public FRASpotCalc() {
            m_X = new double[0];
            m_Y = new double[0];
        }

        public void init(double[] X, double[] Y) {
            m_X = new double[X.Length];
            m_Y = new double[Y.Length];
            for (int i = 0; i < X.Length; i++) {
                m_X[i] = X[i];
            }
            for (int i = 0; i < Y.Length; i++) {
                m_Y[i] = Y[i];
            }
        }

        public void setParams(double[] parameters) {
            for (int i = 0; i < m_Y.Length; i++) {
                m_Y[i] = parameters[i];
            }
        }

        public double getSpot(double timeDiffInYears) {
            if (Math.Abs(timeDiffInYears) < 1e-10) {
                return m_Y[0];
            }
            double sum = 0.0;
            int limit = -1;
            for (int i = 1; i < m_X.Length; i++) {
                if (m_X[i] <= timeDiffInYears) {
                    sum += 0.5 * (m_Y[i] + m_Y[i - 1]) * (m_X[i] - m_X[i - 1]);
                } else {
                    limit = i;
                    break;
                }
            }
            // Example: X = {0, 1, 2}, Y = {0.02, 0.04, 0.04}, t = 1.5: the whole first segment
            // adds 0.03, the partial one adds 0.5·(0.04+0.04)·0.5 = 0.02, so the spot is 0.05/1.5
            // ≈ 0.0333.
            if (limit != -1) {
                double a = (m_Y[limit] - m_Y[limit - 1]) / (m_X[limit] - m_X[limit - 1]);
                double b = timeDiffInYears - m_X[limit - 1];
                double c = m_Y[limit - 1] + a * b;
                sum += 0.5 * (m_Y[limit - 1] + c) * b;
            } else {
                double limitDelta = timeDiffInYears - m_X[m_X.Length - 1];
                if (limitDelta < 0) {
                    throw (new Exception("b < 0"));
                    
                }
                sum += limitDelta * m_Y[m_Y.Length - 1];
            }
            sum /= timeDiffInYears;
            return sum;
        }

        /// <summary>
        /// Roughness term: the squared jump between neighbouring rates in Y, each weighted by its
        /// interval width; Y needs at least as many entries as m_X.
        /// </summary>
        public double getModelPenalty(double[] Y) {
            double sum = 0;
            for (int i = 1; i < m_X.Length; ++i) {
                sum += (m_X[i] - m_X[i - 1]) * Math.Pow(Y[i] - Y[i - 1], 2);
            }
            return sum;
        }
    }
}
