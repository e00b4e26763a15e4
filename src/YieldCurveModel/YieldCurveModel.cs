/*
 * Fits a spot-rate curve to bond prices. Bonds come either from in-memory rows or from a CSV data
 * file plus a parameter file, each holding cash flows in years from the valuation date. calc runs
 * DotNumerics L-BFGS-B, and every utility evaluation pushes trial parameters into the shared
 * m_spotCalc, reprices all bonds and sums weighted errors, with gradients by forward differences.
 * The spot calculator must be initialised with the right parameter counts before calc, and results
 * are read back after setParams with the answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DotNumerics.Optimization;
using PAB;


namespace YieldCurveModel {
    public class YieldCurveModelCalculator {
        /// <summary>
        /// Forward-difference step added to each parameter when estimating the gradient.
        /// </summary>
        private const double LIMIT_SIZE = 0.00000000001;
        private Dictionary<string, Bond> m_bonds;
        private DateTime m_currentTime;
        private double[] m_hyperParams;
        private SpotRateCalculator m_spotCalc;
        private double[] m_betasGuess;
        private double[] m_tausGuess;
        private int m_gradCounter;
        private HiPerfTimer m_timer;
        public double m_readingTime;
        public double m_calcTime;
        /// <summary>
        /// Base-10 exponents: calc sets the optimiser's Tolerance and AccuracyFactor to 10 raised
        /// to these, for Nelson-Siegel only.
        /// </summary>
        public double m_tolerance;
        public double m_accuracy;
        /// <summary>
        /// Upper bound for each tau in the Nelson-Siegel fit; the lower bound is 0.
        /// </summary>
        private double[] m_maxTaus;
        private bool m_continuous;
        /// <summary>
        /// Multiplies the model's roughness penalty in the utility.
        /// </summary>
        public double m_modelPenaltyCoeff;
        public double[] m_fraGuess;
        public double[] m_fraX;
        /// <summary>
        /// Time in years of every cash flow read from the data file, duplicates included; sorted
        /// after reading for diluteXParams.
        /// </summary>
        List<double> m_XDates;

        /// <summary>
        /// Builds bonds from rows of [id, DateTime, double amount], merging rows that share an id
        /// into one bond. Prices and weights start at 0 until calcYieldCurve fills them; cells of
        /// other types throw InvalidCastException on the casts.
        /// </summary>
        public YieldCurveModelCalculator(DateTime currentTime, object[][] bondCashFlow, SpotRateCalculator spotCalc) {
            m_timer = new HiPerfTimer();
            m_spotCalc = spotCalc;

            
            
            m_bonds = new Dictionary<string, Bond>();
            // Set before the loop because getTimeDiffInYears measures from it.
            m_currentTime = currentTime;
            for (int i = 0; i < bondCashFlow.GetLength(0); i++) {
                string idBond = (string)bondCashFlow[i][0];
                DateTime date = (DateTime)bondCashFlow[i][1];
                double value = (double)bondCashFlow[i][2];
                Bond b;
                if (!m_bonds.TryGetValue(idBond, out b)) {
                    b = new Bond(idBond, 0, 0, currentTime);
                    m_bonds.Add(idBond, b);
                }
                b.addX(getTimeDiffInYears(date), value);
            }
            
        }

        /// <summary>
        /// Rebuilds input arrays from the stored bonds: one info row per bond [id, price,
        /// weight×100] and one cash-flow row per flow [id, date, amount].
        /// </summary>
        public void initBondArrays(out object[][] bondCashFlow, out object[][] bondInfo) {
            bondInfo = new object[m_bonds.Count][];
            int counter = 0;
            int numCashFlows = 0;
            foreach (KeyValuePair<string, Bond> kp in m_bonds) {
                bondInfo[counter] = new object[3];
                bondInfo[counter][0] = kp.Value.m_id;
                bondInfo[counter][1] = kp.Value.m_realPrice;
                // Scaled back to percent so the division by 100 in calcYieldCurve restores it.
                bondInfo[counter][2] = 100.0 * kp.Value.m_weight;
                counter++;
                numCashFlows += kp.Value.m_cashFlow.Count;
            }
            bondCashFlow = new object[numCashFlows][];
            for (int i = 0; i < bondCashFlow.Length; i++) {
                bondCashFlow[i] = new object[3];
            }
            counter = 0;
            foreach (KeyValuePair<string, Bond> kp in m_bonds) {
                //Now go through all the cashflows of this bond
                Bond bond = kp.Value;
                foreach (KeyValuePair<double, double> cash in bond.m_cashFlow) {
                    bondCashFlow[counter][0] = bond.m_id;
                    // Years become whole days with Math.Round's default half-to-even rule, so
                    // sub-day timing is lost: 0.5 years is 182.5 days and becomes 182.
                    int days = (int)Math.Round(365.0 * cash.Key, 0);
                    bondCashFlow[counter][1] = m_currentTime.Add(new TimeSpan(days, 0, 0, 0));
                    bondCashFlow[counter][2] = cash.Value;
                    counter++;
                }
            }
        }

        /// <summary>
        /// Reads bonds from a CSV data file, then, when paramFileName is not empty, starting
        /// guesses and settings for the given spot model, timing the whole read into m_readingTime.
        /// </summary>
        public YieldCurveModelCalculator(string inputFile, string paramFileName, SpotRateCalculator spotCalc) {
            m_timer = new HiPerfTimer();
            m_timer.Start();
            m_gradCounter = 0;
            m_spotCalc = spotCalc;

            m_bonds = new Dictionary<string, Bond>();
            StreamReader sr = new StreamReader(inputFile);
            //skip first
            sr.ReadLine();
            // Lines are split on commas and double quotes alike, so each quote also starts a new
            // piece; the field indices below count those pieces.
            char[] c = {',', '"'};
            m_XDates = new List<double>();
            while (sr.Peek() != -1) {
                string line = sr.ReadLine();
                string[] words = line.Split(c);
                // Type 1 rows declare a bond, type 2 rows add a cash flow to one, and any other
                // type throws.
                int type = Convert.ToInt32(words[1]);
                switch (type) {
                    case 1: {
                            string idBond = Convert.ToString(words[4]);
                            DateTime currentTime = Convert.ToDateTime(words[6]);
                            // Each type 1 row resets the valuation date, so the last one wins and
                            // type 2 rows are timed from the most recent one.
                            m_currentTime = currentTime;
                            double value = Convert.ToDouble(words[7]);
                            double weight = Convert.ToDouble(words[8]) / 100;
                            Bond b = new Bond(idBond, value, weight, currentTime);
                            m_bonds.Add(idBond, b);
                        }
                        break;
                    case 2: {
                            string idBond = Convert.ToString(words[4]);
                            DateTime date = Convert.ToDateTime(words[6]);
                            double value = Convert.ToDouble(words[7]);
                            Bond b;
                            // The bond's type 1 row must come earlier; otherwise b stays null and
                            // addX throws NullReferenceException.
                            m_bonds.TryGetValue(idBond, out b);
                            m_XDates.Add(getTimeDiffInYears(date));
                            b.addX(getTimeDiffInYears(date), value);
                        }
                        break;
                    default:
                        throw (new Exception("Unknown file format: " + line));
                }
            }
            sr.Close();
            sr.Dispose();
            if (paramFileName != "") {
                char[] d = { ',' };
                sr = new StreamReader(paramFileName);
                // Nelson-Siegel parameter lines: taus, tau maxima, betas, compounding flag,
                // tolerance exponent, accuracy exponent.
                if (spotCalc is NelsonSiegelSpotCalc) {
                    string paramLine = sr.ReadLine();
                    string[] paramWords = paramLine.Split(d);
                    int numTaus = 2;
                    int numBetas = 4;
                    // A first tau of zero selects plain Nelson-Siegel with one tau and three
                    // betas, and the tau guess takes that zero; otherwise Svensson with two taus
                    // and four betas.
                    if (Math.Abs(Convert.ToDouble(paramWords[0])) < 1e-13) {
                        numTaus = 1;
                        numBetas = 3;
                    }
                    m_tausGuess = new double[numTaus];
                    for (int i = 0; i < m_tausGuess.Length; i++) {
                        m_tausGuess[i] = Convert.ToDouble(paramWords[i]);
                    }
                    paramLine = sr.ReadLine();
                    paramWords = paramLine.Split(d);
                    m_maxTaus = new double[m_tausGuess.Length];
                    for (int i = 0; i < m_maxTaus.Length; i++) {
                        m_maxTaus[i] = Convert.ToDouble(paramWords[i]);
                    }
                    paramLine = sr.ReadLine();
                    paramWords = paramLine.Split(d);
                    m_betasGuess = new double[numBetas];
                    for (int i = 0; i < m_betasGuess.Length; i++) {
                        m_betasGuess[i] = Convert.ToDouble(paramWords[i]);
                    }
                    // 0 means continuous compounding, any other integer discrete.
                    m_continuous = Convert.ToInt32(sr.ReadLine()) == 0;
                    m_tolerance = Convert.ToDouble(sr.ReadLine());
                    m_accuracy = Convert.ToDouble(sr.ReadLine());
                } else if (spotCalc is FRASpotCalc) {
                    // FRA parameter lines: node times, rate guesses in percent, penalty
                    // coefficient, compounding flag.
                    string fraLine = sr.ReadLine();
                    string[] words1 = fraLine.Split(d);
                    m_fraX = new double[words1.Length];
                    m_fraGuess = new double[words1.Length];
                    for (int i = 0; i < words1.Length; ++i) {
                        m_fraX[i] = Convert.ToDouble(words1[i]);
                    }
                    fraLine = sr.ReadLine();
                    // Empty pieces are skipped and leave that node's guess at 0.
                    words1 = fraLine.Trim().Split(d);
                    for (int i = 0; i < words1.Length; ++i) {
                        if (words1[i] != "") {
                            m_fraGuess[i] = Convert.ToDouble(words1[i]) / 100;
                        }
                    }
                    m_modelPenaltyCoeff = Convert.ToDouble(sr.ReadLine());
                    int ct = Convert.ToInt32(sr.ReadLine());
                    // Here 1 means discrete compounding and anything else continuous.
                    m_continuous = !(ct == 1);
                }
                sr.Close();
                sr.Dispose();
            }
            m_XDates.Sort();
            m_timer.Stop();
            m_readingTime = m_timer.Duration;
        }

        public static YieldCurveModelCalculator initNelsonSiegel(DateTime currentTime, object[][] bondCashFlow) {
            NelsonSiegelSpotCalc spotCalc = new NelsonSiegelSpotCalc();
            return new YieldCurveModelCalculator(currentTime, bondCashFlow, spotCalc);
        }

        /// <summary>
        /// Fits Nelson-Siegel, or Svensson when two tau guesses are given, using bondInfo rows [id,
        /// price, weight in percent]; unknown ids are ignored. Parameters run betas then taus,
        /// betas bounded to [-10, 10] and each tau to [0, maxTaus[i]]. m_spotCalc must be a
        /// NelsonSiegelSpotCalc or the casts throw.
        /// </summary>
        public void calcYieldCurve(double tolerance, double accuracy, double[] tauGuess, double[] betaGuess, double[] maxTaus, bool continuous, 
                        object[][] bondInfo, out double utility, out double[] betas, out double[] taus, out double readingTime, out double calcTime) {
            bool svenson = tauGuess.Length == 2;
            ((NelsonSiegelSpotCalc) m_spotCalc).init(betaGuess, tauGuess, svenson);
            for (int i = 0; i < bondInfo.GetLength(0); i++) {
                int counter = 0;
                string idBond = (string)bondInfo[i][counter++];
                double value = (double)bondInfo[i][counter++];
                double weight = (double)bondInfo[i][counter++] / 100;
                Bond b;
                if (m_bonds.TryGetValue(idBond, out b)) {
                    b.m_continuous = continuous;
                    b.m_realPrice = value;
                    b.m_weight = weight;
                }
            }
            m_tolerance = tolerance;
            m_accuracy = accuracy;
            double[] firstGuess = new double[tauGuess.Length + betaGuess.Length];
            double[,] bounds = new double[firstGuess.Length, 2];
            int c = 0;
            for (int i = 0; i < betaGuess.Length; i++) {
                firstGuess[c] = betaGuess[i];
                bounds[c, 0] = -10;
                bounds[c, 1] = 10;
                c++;
            }
            for (int i = 0; i < tauGuess.Length; i++) {
                firstGuess[c] = tauGuess[i];
                bounds[c, 0] = 0;
                bounds[c, 1] = maxTaus[i];
                c++;
            }
            double[] finalCoeffs = calc(firstGuess, bounds, out utility);
            m_spotCalc.setParams(finalCoeffs);
            betas = new double[betaGuess.Length];
            for (int i = 0; i < betas.Length; i++) {
                betas[i] = ((NelsonSiegelSpotCalc) m_spotCalc).m_betas[i];
            }
            taus = new double[tauGuess.Length];
            for (int i = 0; i < taus.Length; i++) {
                taus[i] = ((NelsonSiegelSpotCalc) m_spotCalc).m_taus[i];
            }
            readingTime = m_readingTime;
            calcTime = m_calcTime;
        }

        /// <summary>
        /// Fractional years on a 365-day basis, negative for dates before the valuation date; 730
        /// days gives 2.0.
        /// </summary>
        public double getTimeDiffInYears(DateTime date) {
            return (date - m_currentTime).TotalDays / 365;
        }

        /// <summary>
        /// Minimises getUtility from firstGuess with L-BFGS-B, bounded by one [low, high] row per
        /// parameter when bounds is given and unbounded when null, and stores the elapsed time in
        /// m_calcTime.
        /// </summary>
        public double[] calc(double[] firstGuess, double[,] bounds, out double utilityValue) {
            m_timer.Start();
            double[] x = new double[firstGuess.Length];
            //Do a deep copy of the firstGuess
            for (int i = 0; i < x.Length; i++) {
                x[i] = firstGuess[i];
            }

            L_BFGS_B lbfgs = new L_BFGS_B();
            OptMultivariateFunction utility = new OptMultivariateFunction(getUtility);
            OptMultivariateGradient utilityGrad = new OptMultivariateGradient(getUtilityGrad);
            Console.WriteLine(lbfgs.AccuracyFactor + " " + lbfgs.Tolerance);
            if (m_spotCalc is NelsonSiegelSpotCalc) {
                // Only the Nelson-Siegel fit overrides the defaults; FRA fits keep them.
                lbfgs.Tolerance = Math.Pow(10, m_tolerance);
                lbfgs.AccuracyFactor = Math.Pow(10, m_accuracy);
            }
            double[] answer = null;
            if (bounds != null) {
                OptBoundVariable[] optBounds = new OptBoundVariable[x.Length];

                for (int i = 0; i < optBounds.Length; i++) {
                    if (i < optBounds.Length - 2) {
                        optBounds[i] = new OptBoundVariable(x[i], bounds[i, 0], bounds[i, 1]);
                    } else {
                        optBounds[i] = new OptBoundVariable(x[i], bounds[i, 0], bounds[i, 1]);
                    }
                }
               answer = lbfgs.ComputeMin(utility, utilityGrad, optBounds);
            } else {
                answer = lbfgs.ComputeMin(utility, utilityGrad, x);
            }
             
            // Evaluating at the answer also pushes it into m_spotCalc, replacing the last nudged
            // point left by getUtilityGrad.
            utilityValue = getUtility(answer);
            m_timer.Stop();
            m_calcTime = m_timer.Duration;
            return answer;
        }

        /// <summary>
        /// Weighted mean squared price error, divided by the bond count rather than the weight sum.
        /// Example: price 100, model 98, weight 0.5 adds 4·0.5 = 2.
        /// </summary>
        private double getSquareError(double[] parameters) {
            m_spotCalc.setParams(parameters);
            double sq = 0;
            foreach (KeyValuePair<string, Bond> kp in m_bonds) {
                Bond b = kp.Value;
                double diff = b.m_realPrice - b.getTheoreticalPrice(m_currentTime, m_spotCalc);
                sq += Math.Pow(diff, 2) * b.m_weight;
            }
            sq = sq / m_bonds.Count;
            return sq;
        }

        /// <summary>
        /// Same as getSquareError but on the price ratio folded to at least 1, so over- and
        /// underpricing by one factor score alike: 99 against 100 gives 100/99 ≈ 1.0101, an error
        /// of 0.0101 before squaring.
        /// </summary>
        private double getRatioSquareError(double[] parameters) {
            m_spotCalc.setParams(parameters);
            double sq = 0;
            foreach (KeyValuePair<string, Bond> kp in m_bonds) {
                Bond b = kp.Value;
                double ratio = b.m_realPrice/ b.getTheoreticalPrice(m_currentTime, m_spotCalc);
                if (ratio < 1) {
                    ratio = 1 / ratio;
                }
                double diff = ratio - 1;
                sq += Math.Pow(diff, 2) * b.m_weight;
            }
            sq = sq / m_bonds.Count;
            return sq;
        }
        /// <summary>
        /// Nelson-Siegel uses the ratio error, FRA the absolute error, and any other calculator
        /// contributes 0; the scaled model penalty is added in every case.
        /// </summary>
        private double getUtility(double[] parameters) {
            double ret = 0;
            if (m_spotCalc is NelsonSiegelSpotCalc) {
                ret = getRatioSquareError(parameters);
            } else if (m_spotCalc is FRASpotCalc) {
                ret = getSquareError(parameters);
            }
            return ret + m_modelPenaltyCoeff * m_spotCalc.getModelPenalty(parameters);
        }

        /// <summary>
        /// One base evaluation plus one per parameter, each nudging Y[j] by LIMIT_SIZE and
        /// restoring it, so Y changes only during the call; m_spotCalc is left on the last nudged
        /// point.
        /// </summary>
        private double[] getUtilityGrad(double[] Y) {
            m_gradCounter++;
            double[] gradient = new double[Y.Length];
            double baseValue = getUtility(Y);
            for (int j = 0; j < Y.Length; j++) {
                Y[j] += LIMIT_SIZE;
                gradient[j] = (getUtility(Y) - baseValue) / LIMIT_SIZE;
                Y[j] -= LIMIT_SIZE;
            }
            return gradient;
        }

        /// <summary>
        /// Runs an FRA fit from files: thins the node grid against the cash-flow dates, applies the
        /// file's compounding to every bond, sizes the calculator to the thinned grid, fits without
        /// bounds and returns the fitted rates.
        /// </summary>
        public static void calcFRA(string dataFileName, string paramFileName, out double[] Y) {
            FRASpotCalc fraSpotCalc = new FRASpotCalc();
            YieldCurveModelCalculator calculator = new YieldCurveModelCalculator(dataFileName, paramFileName, fraSpotCalc);
            // Must precede fraSpotCalc.init, which copies these arrays and fixes the number of
            // rates.
            calculator.m_fraX = calculator.diluteXParams(calculator.m_fraX, ref calculator.m_fraGuess);
            foreach (KeyValuePair<string, Bond> kp in calculator.m_bonds) {
                kp.Value.m_continuous = calculator.m_continuous;
            }
            fraSpotCalc.init(calculator.m_fraX, calculator.m_fraGuess);
            double utilityValue;
            double[] finalCoeffs = calculator.calc(calculator.m_fraGuess, null, out utilityValue);
            fraSpotCalc.setParams(finalCoeffs);
            Y = new double[fraSpotCalc.m_Y.Length];
            for (int i = 0; i < Y.Length; i++) {
                Y[i] = fraSpotCalc.m_Y[i];
            }
        }
        /// <summary>
        /// Runs a Nelson-Siegel or Svensson fit from files, choosing Svensson when the parameter
        /// file gave two taus, and returns betas, taus, final utility and timings.
        /// </summary>
        public static void calcNelsonSiegel(string dataFileName, string paramFileName, out double[] betas, out double[] taus, out double utilityValue, out double readingTime, out double calcTime) {
            NelsonSiegelSpotCalc nelsonSpotCalc = new NelsonSiegelSpotCalc();
            YieldCurveModelCalculator calculator = new YieldCurveModelCalculator(dataFileName, paramFileName, nelsonSpotCalc);
            bool svenson = calculator.m_tausGuess.Length == 2;
            betas = new double[3];
            taus = new double[1];
            if (svenson) {
                betas = new double[4];
                taus = new double[2];
            }
            double[,] bounds = new double[betas.Length + taus.Length, 2];
            int c = 0;
            for (int i = 0; i < betas.Length; i++) {
                bounds[i, 0] = -10;
                bounds[i, 1] = 10;
                c++;
            }
            for (int i = 0; i < taus.Length; i++) {
                bounds[c, 0] = 0;
                bounds[c, 1] = calculator.m_maxTaus[i];
                c++;
            }
            foreach (KeyValuePair<string, Bond> kp in calculator.m_bonds) {
                kp.Value.m_continuous = calculator.m_continuous;
            }
            // betas and taus are still zero-filled here; init uses them only to fix the counts,
            // and the fit overwrites them below.
            nelsonSpotCalc.init(betas, taus, svenson);
            // Ordered betas then taus to match setParams and the bounds rows.
            double[] firstGuess = new double[betas.Length + taus.Length];
            int count = 0;
            for (int i = 0; i < calculator.m_betasGuess.Length; i++) {
                firstGuess[count++] = calculator.m_betasGuess[i];
            }
            for (int i = 0; i < calculator.m_tausGuess.Length; i++) {
                firstGuess[count++] = calculator.m_tausGuess[i];
            }
            double[] finalCoeffs = calculator.calc(firstGuess, bounds, out utilityValue);
            nelsonSpotCalc.setParams(finalCoeffs);
            for (int i = 0; i < betas.Length; i++) {
                betas[i] = nelsonSpotCalc.m_betas[i];
            }
            for (int i = 0; i < taus.Length; i++) {
                taus[i] = nelsonSpotCalc.m_taus[i];
            }
            readingTime = calculator.m_readingTime;
            calcTime = calculator.m_calcTime;
        }

        /// <summary>
        /// Thins the ascending node times XParams against the sorted cash-flow times, keeping the
        /// first node before the first date, the first node within each span between neighbouring
        /// dates, and the first node past the last date; guess is filtered alike so both stay
        /// parallel.
        /// </summary>
        double[] diluteXParams(double[] XParams, ref double[] guess) {
            int XParamsCounter = 0;
            List<double> newXParams = new List<double>();
            List<double> newYParams = new List<double>();

            bool added = false;
            while (XParams[XParamsCounter] < m_XDates[0]){
                if (!added) {
                    newXParams.Add(XParams[XParamsCounter]);
                    newYParams.Add(guess[XParamsCounter]);
                    added = true;
                }
                XParamsCounter++;
            }
            for (int i = 0; i < m_XDates.Count - 1; i++) {
                int counter = 0;
                double min = m_XDates[i];
                double max = m_XDates[i + 1];
                // A node equal to a date is taken by the earlier span, whose inner loop consumes
                // nodes up to and including its max.
                while (XParamsCounter < XParams.Length && XParams[XParamsCounter] < min) {
                    XParamsCounter++;
                }
                while (XParamsCounter < XParams.Length && XParams[XParamsCounter] <= max){
                    counter++;
                    // Only the first node in each span is kept; the rest are consumed and dropped.
                    if (counter < 2) {
                        newXParams.Add(XParams[XParamsCounter]);
                        newYParams.Add(guess[XParamsCounter]);
                    }
                    XParamsCounter++;
                }
            }
            // Example: nodes {0, 0.25, 0.5, 0.75, 1.5, 3} and dates {0.4, 1, 2} keep {0, 0.5, 1.5,
            // 3}.
            if (XParamsCounter < XParams.Length) {
                newXParams.Add(XParams[XParamsCounter]);
                newYParams.Add(guess[XParamsCounter]);
            }
            guess = newYParams.ToArray();
            return newXParams.ToArray();
        }
    }   
}
