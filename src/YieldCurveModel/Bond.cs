/*
 * Holds one bond's observed price, its weight in the fit, and its cash flows keyed by time in
 * years, and prices those flows against a SpotRateCalculator curve.
 */
using System;
using System.Collections.Generic;


namespace YieldCurveModel {
    public class Bond {
       
        public double m_weight;
        public double m_realPrice;
        public string m_id;
        /// <summary>
        /// Kept sorted by time in years; Add throws ArgumentException if two flows of one bond
        /// share the same time.
        /// </summary>
        public SortedDictionary<double, double> m_cashFlow;
        private DateTime m_currentTime;
        public bool m_continuous;


        public Bond(string id, double price, double weight, DateTime currentTime) {
            m_id = id;
            m_weight = weight;
            m_realPrice = price;
            m_cashFlow = new SortedDictionary<double, double>();
            m_currentTime = currentTime;
            m_continuous = true;
        }

        public void addX(double XDate, double XValue) {
            m_cashFlow.Add(XDate, XValue);
        }

        public double getTheoreticalPrice(DateTime today, SpotRateCalculator spotCalc) {
            double sum = 0;
            foreach (KeyValuePair<double, double> kp in m_cashFlow) {
                double timeDiff = kp.Key;
                double value = kp.Value;
                // Flows at negative times are skipped. Example: 100 due at t = 2 with a spot of
                // 0.05 gives 100·e^-0.1 ≈ 90.48 continuous, or 100/1.05^2 ≈ 90.70 discrete.
                if (timeDiff >= 0) {
                    double spotRate = spotCalc.getSpot(timeDiff);
                    //discount
                    if (m_continuous) {
                        sum += value * Math.Exp(-spotRate * timeDiff);
                    } else {
                        sum += value * Math.Pow(1 + spotRate, -timeDiff);
                    }
                }
            }
            return sum;
        }


    }

    

}
