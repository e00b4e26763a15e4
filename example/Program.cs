/*
 * Command-line entry point that checks for a mode and two file paths, then runs either the
 * forward-rate fit or the Nelson-Siegel fit of YieldCurveModelCalculator on those files and prints
 * what comes back.
 */
using System;
using YieldCurveModel;

namespace Example {
    public class Program {
        public static int Main(string[] args) {
            // A wrong argument count or an unknown mode prints usage and exits with 1; both fits
            // exit with 0.
            if (args.Length != 3 || (args[0] != "nelson-siegel" && args[0] != "fra")) {
                Console.Error.WriteLine("usage: example nelson-siegel|fra <bond data file> <parameter file>");
                return 1;
            }
            if (args[0] == "fra") {
                double[] Y;
                YieldCurveModelCalculator.calcFRA(args[1], args[2], out Y);
                Console.WriteLine("Y: " + string.Join(", ", Y));
                return 0;
            }
            double[] betas, taus;
            double utility, readingTime, calcTime;
            // Reading and fitting are timed separately and printed after the fitted parameters.
            YieldCurveModelCalculator.calcNelsonSiegel(args[1], args[2], out betas, out taus, out utility, out readingTime, out calcTime);
            Console.WriteLine("betas: " + string.Join(", ", betas));
            Console.WriteLine("taus: " + string.Join(", ", taus));
            Console.WriteLine("utility: " + utility);
            Console.WriteLine("reading time (s): " + readingTime);
            Console.WriteLine("fitting time (s): " + calcTime);
            return 0;
        }
    }
}
