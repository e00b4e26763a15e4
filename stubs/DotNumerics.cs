// Stand-in for the L-BFGS-B minimiser of DotNumerics (namespace DotNumerics.Optimization), which the
// NuGet registry here does not serve: the members that YieldCurveModelCalculator calls, handing the
// work on to MathNet.Numerics (BfgsBMinimizer with bounds, LimitedMemoryBfgsMinimizer without).
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;

namespace DotNumerics.Optimization {
    public delegate double OptMultivariateFunction(double[] x);

    public delegate double[] OptMultivariateGradient(double[] x);

    public class OptBoundVariable {
        public double m_initialGuess;
        public double m_lowerBound;
        public double m_upperBound;

        public OptBoundVariable(double initialGuess, double lowerBound, double upperBound) {
            m_initialGuess = initialGuess;
            m_lowerBound = lowerBound;
            m_upperBound = upperBound;
        }
    }

    public class L_BFGS_B {
        private const int MAX_ITERATIONS = 10000;
        private const int MEMORY = 5;

        // Tolerance on the projected gradient.
        public double Tolerance = 1e-5;
        // Times the machine epsilon: the tolerance on the function's progress between iterations.
        public double AccuracyFactor = 1e7;

        public double[] ComputeMin(OptMultivariateFunction function, OptMultivariateGradient gradient, OptBoundVariable[] variables) {
            Vector<double> guess = Vector<double>.Build.Dense(variables.Length, i => variables[i].m_initialGuess);
            Vector<double> lower = Vector<double>.Build.Dense(variables.Length, i => variables[i].m_lowerBound);
            Vector<double> upper = Vector<double>.Build.Dense(variables.Length, i => variables[i].m_upperBound);
            BfgsBMinimizer minimizer = new BfgsBMinimizer(Tolerance, 0, functionTolerance(), MAX_ITERATIONS);
            return minimizer.FindMinimum(objective(function, gradient), lower, upper, guess).MinimizingPoint.ToArray();
        }

        public double[] ComputeMin(OptMultivariateFunction function, OptMultivariateGradient gradient, double[] initialGuess) {
            LimitedMemoryBfgsMinimizer minimizer = new LimitedMemoryBfgsMinimizer(Tolerance, 0, functionTolerance(), MEMORY, MAX_ITERATIONS);
            return minimizer.FindMinimum(objective(function, gradient), Vector<double>.Build.DenseOfArray(initialGuess)).MinimizingPoint.ToArray();
        }

        private double functionTolerance() {
            return AccuracyFactor * MathNet.Numerics.Precision.PositiveDoublePrecision;
        }

        private static IObjectiveFunction objective(OptMultivariateFunction function, OptMultivariateGradient gradient) {
            return ObjectiveFunction.Gradient(x => function(x.ToArray()),
                x => Vector<double>.Build.DenseOfArray(gradient(x.ToArray())));
        }
    }
}
