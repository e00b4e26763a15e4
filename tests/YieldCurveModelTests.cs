/*
 * xUnit tests that run YieldCurveModelCalculator on the sample files bonds.csv, nelson-siegel.txt,
 * svensson.txt and fra.txt, read from the working directory. Whole fits are checked against the
 * known curve behind the sample bonds. Smaller tests check Bond pricing, the spot rate and penalty
 * of FRASpotCalc, and that an unrecognised bond file is rejected.
 */
using System;
using System.IO;
using Xunit;

namespace YieldCurveModel.Tests {
    public class YieldCurveModelTests {
        // The curve that example/bonds.csv is priced from: Nelson-Siegel, betas 0.05, -0.02, -0.01, tau 1.
        private static double forward(double t) {
            // At t = 0 this gives 0.03, and it tends to 0.05 as t grows.
            return 0.05 - 0.02 * Math.Exp(-t) - 0.01 * t * Math.Exp(-t);
        }

        /// <summary>
        /// Both parameter files must recover the first beta to 4 places and the first tau to 3,
        /// with a utility below 1e-12. The Svensson file adds a fourth beta and a second tau.
        /// </summary>
        [Theory]
        [InlineData("nelson-siegel.txt", 3, 1)]
        [InlineData("svensson.txt", 4, 2)]
        public void calcNelsonSiegelFitsTheSampleCurve(string paramFile, int numBetas, int numTaus) {
            double[] betas, taus;
            double utility, readingTime, calcTime;
            YieldCurveModelCalculator.calcNelsonSiegel("bonds.csv", paramFile, out betas, out taus, out utility, out readingTime, out calcTime);
            Assert.Equal(numBetas, betas.Length);
            Assert.Equal(numTaus, taus.Length);
            Assert.True(utility < 1e-12, "utility " + utility);
            Assert.Equal(0.05, betas[0], 4);
            Assert.Equal(1.0, taus[0], 3);
            Assert.True(readingTime > 0 && calcTime > 0);
        }

        [Fact]
        public void calcFRAFitsTheForwardRatesAtTheKeptKnots() {
            double[] Y;
            YieldCurveModelCalculator.calcFRA("bonds.csv", "fra.txt", out Y);
            // knot 0.5 lies before the first cash flow with knot 0, and knot 9 between the same cash flows as 8.5: both are thinned away
            double[] keptKnots = { 0, 1, 2, 3, 4, 5, 7, 8.5, 10, 12 };
            Assert.Equal(keptKnots.Length, Y.Length);
            for (int i = 0; i < Y.Length; i++) {
                // Each kept knot's fitted rate must lie within 2e-3 of the true forward rate at
                // that maturity, for example 0.03 at knot 0.
                Assert.True(Math.Abs(Y[i] - forward(keptKnots[i])) < 2e-3, "Y[" + i + "] " + Y[i]);
            }
        }

        [Fact]
        public void exportedArraysGiveTheSameFitAsTheFile() {
            double[] fileBetas, fileTaus, betas, taus;
            double fileUtility, utility, readingTime, calcTime;
            YieldCurveModelCalculator.calcNelsonSiegel("bonds.csv", "nelson-siegel.txt", out fileBetas, out fileTaus, out fileUtility, out readingTime, out calcTime);

            object[][] bondCashFlow, bondInfo;
            // The bond file is read again through a calculator built with an empty parameter path,
            // to export its cash flows and bond info as object arrays.
            new YieldCurveModelCalculator("bonds.csv", "", new NelsonSiegelSpotCalc()).initBondArrays(out bondCashFlow, out bondInfo);
            YieldCurveModelCalculator calc = YieldCurveModelCalculator.initNelsonSiegel(new DateTime(2026, 1, 15), bondCashFlow);
            // These arguments must reproduce the settings in nelson-siegel.txt, since the results
            // below must match the file-driven run to 8 places for parameters and 15 for utility.
            calc.calcYieldCurve(-10, 1, new double[] { 0 }, new double[] { 0.04, -0.01, 0 }, new double[] { 10 }, true, bondInfo,
                out utility, out betas, out taus, out readingTime, out calcTime);

            for (int i = 0; i < betas.Length; i++) {
                Assert.Equal(fileBetas[i], betas[i], 8);
            }
            Assert.Equal(fileTaus[0], taus[0], 8);
            Assert.Equal(fileUtility, utility, 15);
        }

        [Fact]
        public void theoreticalPriceDiscountsTheCashFlowsFromToday() {
            NelsonSiegelSpotCalc flat = new NelsonSiegelSpotCalc();
            // Beta0 of 0.03 with the other betas zero gives a flat spot rate of 0.03 at every
            // maturity.
            flat.init(new double[] { 0.03, 0, 0 }, new double[] { 1 }, false);
            Bond bond = new Bond("B", 100, 1, DateTime.Today);
            // The flow at -0.5 years lies before today and is left out of the expected price, so
            // only the flows at 1 and 2 are discounted.
            bond.addX(-0.5, 5);
            bond.addX(1, 5);
            bond.addX(2, 105);
            Assert.Equal(5 * Math.Exp(-0.03) + 105 * Math.Exp(-0.06), bond.getTheoreticalPrice(DateTime.Today, flat), 10);
            // With m_continuous false, the same flat rate compounds annually, dividing by 1.03 per
            // year.
            bond.m_continuous = false;
            Assert.Equal(5 / 1.03 + 105 / (1.03 * 1.03), bond.getTheoreticalPrice(DateTime.Today, flat), 10);
        }

        [Fact]
        public void fraSpotIntegratesTheForwardRates() {
            FRASpotCalc fra = new FRASpotCalc();
            // The spot at t is the mean forward rate over [0, t], with the forward linear between
            // knots and flat after the last. At 1.5 this is (0.03 + 0.0225) / 1.5 = 0.035, and at
            // 3 it is 0.14 / 3.
            fra.init(new double[] { 0, 1, 2 }, new double[] { 0.02, 0.04, 0.06 });
            Assert.Equal(0.02, fra.getSpot(0), 12);
            Assert.Equal((0.03 + 0.5 * (0.04 + 0.05) * 0.5) / 1.5, fra.getSpot(1.5), 12);
            Assert.Equal((0.03 + 0.05 + 0.06) / 3, fra.getSpot(3), 12);
        }

        [Fact]
        public void fraPenaltyWeighsSquaredStepsByKnotDistance() {
            FRASpotCalc fra = new FRASpotCalc();
            fra.init(new double[] { 0, 1, 3 }, new double[3]);
            // Each pair of neighbouring knots adds its gap times the squared change in rate: 1 ×
            // 0.0004 + 2 × 0.0001 = 6e-4.
            Assert.Equal(1 * 0.02 * 0.02 + 2 * 0.01 * 0.01, fra.getModelPenalty(new double[] { 0.02, 0.04, 0.03 }), 12);
        }

        [Fact]
        public void readingFiles() {
            YieldCurveModelCalculator calc = new YieldCurveModelCalculator("bonds.csv", "fra.txt", new FRASpotCalc());
            Assert.Equal(new double[] { 0.04, 0, 0.04 }, calc.m_fraGuess[0..3]);

            string badFile = Path.GetTempFileName();
            File.WriteAllText(badFile, "header\n\"3\",\"B\",2026-01-15,1\n");
            // Assert.Throws checks the exact type, so the constructor must throw a plain Exception
            // and not a subclass.
            Exception e = Assert.Throws<Exception>(() => new YieldCurveModelCalculator(badFile, "", new FRASpotCalc()));
            File.Delete(badFile);
            Assert.StartsWith("Unknown file format", e.Message);
        }
    }
}
