using System;

namespace Synevan.Numeric
{
    /// <summary>
    /// General nonlinear equation solvers
    /// </summary>
    public static class NLE
    {
        /// <summary>
        /// Secant method for finding the roots of nonlinear equations
        /// </summary>
        /// <param name="x0">first previous point</param>
        /// <param name="x1">second previous point</param>
        /// <param name="f0">value of the function at x0, f0 = f(x0)</param>
        /// <param name="f1">value of the function at x1, f1 = f(x1)</param>
        /// <returns>Next point (approximation to x2)</returns>
        public static double Secant(double x0, double x1, double f0, double f1)
        {
            double x2;
            double numer = x1 - x0;
            double denom = f1 - f0;

            // Falls back to the midpoint when the points coincide or the slope is flat, instead of
            // dividing by near-zero.
            if (Math.Abs(numer) < 1e-16 || Math.Abs(denom) < 1e-16)
            {
                x2 = (x0 + x1) * 0.5;
            }
            else
            {
                // Example: x0 = 1, x1 = 2, f0 = -1, f1 = 1 give m = 2 and x2 = 2 - 0.5 = 1.5.
                double m = denom / numer;
                x2 = x1 - f1 / m;
            }
            return x2;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <remarks>
        /// xlow is the inferior bracket
        /// xup   is the superior bracket
        /// x   is the latest estimate for the root
        /// </remarks>
        /// <param name="x">independent variable</param>
        /// <param name="xl">lower bracket point</param>
        /// <param name="xu">upper bracket point</param>
        /// <param name="fx">function evaluation</param>
        /// <param name="fl">low function evaluation</param>
        /// <param name="fu">high function evaluation</param>
        /// <returns>New x in bracket</returns>
        public static double Pegasus(double x, ref double xl, ref double xu, double fx, ref double fl, ref double fu)
        {
            //
            // The pegasus method selects the next x value by taking a secant of the function
            // and finding it's root.
            //
            if (fx * fl > 0.0)
            {
                // x and xl lie on the same side of the root, so xu is kept and fu is scaled down.
                // With fl = 2 and fx = 1, fu is scaled by 2/3, pulling the next secant toward xu.
                fu = fu * (fl / (fl + fx));
            }
            else
            {
                // The sign changed between xl and x, so the old xl becomes the far endpoint.
                xu = xl;
                fu = fl;
            }
            xl = x;
            fl = fx;

            double del = xu - xl;
            // line slope
            double m = (fu - fl) / del;
            // Example: xl = 0, fl = -1, xu = 2, fu = 1 give m = 1 and x = 1.
            x = xl - fl / m;
            return x;
        }

        /// <summary>
        /// Takes a and b as the bracket for the root finding function where b is the 
        /// point that's been evaluated most recently.  s is the recomended Brent step.
        /// </summary>
        /// <param name="a">Outer bracket point (update if Brent's function f(x,y) value is less than f(x,x))</param>
        /// <param name="b">Inner bracket with Brent's point (updated unconditionally to outer if s is not)</param>
        /// <param name="c">Previous most interior point</param>
        /// <param name="s">Brent's updated point</param>
        /// <param name="fa">Function evaluation at "a"</param>
        /// <param name="fb">function evaluation at "b"</param>
        /// <param name="fc">Function evaluation at "c"</param>
        /// <param name="fs">Function evaluatin at "s"</param>
        /// <param name="mflag">True if bisection method allowed s to expand outside of b's directional interval</param>
        /// <returns></returns>
        public static double BrentOld(ref double a, ref double b, ref double c, ref double s, 
            ref double fa, ref double fb, ref double fc, ref double fs, ref bool mflag)
        {
            double delta = 1e-4;
            double d = c;
            c = b;
            fc = fb;
            // Keeps the endpoint whose sign differs from fs, so [a, b] still brackets the root.
            if(fa * fs < 0)
            {
                b = s;
                fb = fs;
            }
            else
            {
                a = s;
                fa = fs;
            }
            // Swaps so b holds the smaller |f|.
            if(Math.Abs(fa) < Math.Abs(fb))
            {
                double tmp = a;
                a = b;
                b = tmp;
                tmp = fa;
                fa = fb;
                fb = tmp;
            }
            // Inverse quadratic needs three distinct f values; otherwise it uses a secant step.
            if(fa != fc && fb != fc)
            {
                s = a * fb * fc / (fa - fb) / (fa - fc) + b*fa*fc / (fb-fa) / (fb-fc) + c*fa*fb / (fc-fa) / (fc-fb);
            }
            else
            {
                s = b - fb * (b-a) / (fb-fa);
            }
            double test = (3*a + b)*0.25;
            // Bisection is forced when s falls outside ((3a + b)/4, b) or the step fails to halve
            // relative to earlier steps. mflag records that bisection was taken.
            if( !((s > test && s < b) || (s < test && s > b)) || 
                (mflag && Math.Abs(s-b) >= Math.Abs(b-c)*0.5) || (!mflag && Math.Abs(s-b) >= Math.Abs(c-d)*0.5))
            {
                s = (a + b) * 0.5;
                mflag = true;
            }
            else if ( (mflag && Math.Abs(b-c) < delta) || (!mflag && Math.Abs(c-d) < delta) )
            {
                s = (a + b) * 0.5;
                mflag = true;
            }
            else 
            {
                mflag = false;
            }
            return s;
        }

        /// <summary>
        /// Combinatoric fixed-point brent root solver (from wiki)
        /// </summary>
        /// <remarks>
        /// From wikipedia:  given inner bracket point b, outer bracket point a, re-evaluated point c, and fixed-pointed s,
        /// Updates a,b, and f(a,b) values according to which bracket encloses the minimum, and updates s to be the new fixed point.
        /// </remarks>
        /// <param name="a">Outer bracket point (update if Brent's function f(x,y) value is less than f(x,x))</param>
        /// <param name="b">Inner bracket with Brent's point (updated unconditionally to outer if s is not)</param>
        /// <param name="c">Previous most interior point</param>
        /// <param name="s">Brent's updated fixed point</param>
        /// <param name="fa">Function evaluation at "a"</param>
        /// <param name="fb">function evaluation at "b"</param>
        /// <param name="fc">Function evaluation at "c"</param>
        /// <param name="fs">Function evaluatin at "s"</param>
        /// <param name="mflag">True if bisection method allowed s to expand outside of b's directional interval</param>
        /// <returns></returns>
        public static double Brent(ref double a, ref double b, ref double c, ref double s, 
            ref double fa, ref double fb, ref double fc, ref double fs, ref bool mflag)
        {
            // The new point becomes c before interpolation. The bracket update below then uses it
            // as well.
            c = s;
            fc = fs;

            if(Math.Abs(fa) < Math.Abs(fb))
            {
                double tmp = a;
                a = b;
                b = tmp;
                tmp = fa;
                fa = fb;
                fb = tmp;
            }

            if(fa != fc && fb != fc)
            {
                s = a * fb * fc / (fa - fb) / (fa - fc) + b * fa * fc / (fb - fa) / (fb - fc) + c * fa * fb / (fc - fa) / (fc - fb);
            }
            else
            {
                s = b - fb * (b - a) / (fb - fa);
            }

            if(fa * fc < 0) 
            {
                b = c;
                fb = fc;
            }
            else 
            {
                a = c;
                fa = fc;
            } 

            return s;
        }

        /// <summary>
        /// Apply Brent's linear solver from the itl library
        /// </summary>
        /// <remarks>
        /// From itl site (C++):
        /// Preconditions: tol > 0
        /// double a, b; initial guess, f(a) and f(b) must have opposite signs
        /// c = a
        /// d = b - a
        /// e = d
        /// Postcondition: abs(zero - root) <= tol, abs(f(zero)) <= abs(f(z)) 
        /// for all z between zero and root
        /// </remarks>
        /// <param name="a">f(a) is opposite to f(b) -> a, f(a), and (f(b),b)  start the right</param>
        /// <param name="b">"tighter" bracket point, f(b) is oposite to f(a)</param>
        /// <param name="c">continuity point (another bracket point)</param>
        /// <param name="d">b - a</param>
        /// <param name="e">previous value of d</param>
        /// <param name="fa">f(a)</param>
        /// <param name="fb">f(b)</param>
        /// <param name="fc">f(c)</param>
        /// <param name="tol">tolerance to terminate the algorithm</param>
        /// <returns></returns>
        public static double zBrent(ref double a, ref double b, ref double c, ref double d, ref double e,
            ref double fa, ref double fb, ref double fc, double tol)
        {
            double eps = 1e-16;
            // If b and c share a sign, the root is no longer between them. c is reset to a, which
            // restores a sign change, and the step history d, e is restarted.
            if(fb*fc > 0)
            {
                c = a;
                fc = fa;
                d = b - a;
                e = d;
            }

            // Swaps so b holds the smallest |f| and is the best estimate. a keeps the old b.
            if( Math.Abs(fc) < Math.Abs(fb) ) 
            {
                a = b;
                b = c;
                c = a; 
                fa = fb;
                fb = fc;
                fc = fa;
            }

            double m, q, r, s, p, t;
            // Convergence tolerance, combining relative and absolute parts. For example, b = 10
            // and tol = 1e-8 give s = 2e-15 + 5e-9.
            s = 2 * eps * Math.Abs(b) + 0.5 * tol;
            //  half of the bracket width, the bisection step
            m = 0.5 * (c - b);

            // 2 cases manage early termination, root found or the function value is zero already
            if( Math.Abs(m) < s || fb == 0)
            {
                return b;
            }

            // Interpolation is tried only if the previous step exceeded the tolerance and |f| is
            // decreasing from a to b.
            if ( Math.Abs(e) >= s && Math.Abs(fa) > Math.Abs(fb) ) 
            {
                // reciprocal interpolation - attempt Brent scheme starting here
                p = fb / fa;
                // With a == c only two distinct points exist, so this is a secant step. Otherwise
                // it uses inverse quadratic interpolation.
                if ( a == c ) 
                {
                    q = 2 * m * p;
                    r = 1 - p;
                } else {
                    t = fa / fc;
                    r = fb / fc;
                    q = p * (2 * m * t * (t - r) - (b - a) * (r - 1));
                    r = (t - 1) * (r - 1) * (p - 1);
                }

                // q is kept non-negative for the acceptance test; r carries the sign so that d = q
                // / r points the right way.
                if (q > 0)
                {
                    r = -r;
                }
                q = Math.Abs(q);
                // Accepts the interpolated step only if it stays under three quarters of the way
                // toward c and under half of the step before last (e). Otherwise it falls back to
                // bisection, which guarantees the bracket keeps shrinking.
                if( 2 * q < Math.Min(3 * m * r - Math.Abs(s * r), Math.Abs(e * r)) )
                {
                    //accept interpolation
                    e = d;
                    d = q / r;
                }
                else
                {
                    // fails, reject interpolation
                    d = m;
                    e = d;
                }

            } 
            else
            {
                // bound decreasing, bisection
                d = m;
                e = d;
            }

            // fb is not updated here. The caller must evaluate f at the returned b and store it in
            // fb before the next call.
            a = b;
            fa = fb;

            // Steps smaller than s are replaced by s toward c, so b always moves by at least the
            // tolerance.
            if (Math.Abs(d) > s)
            {
                b += d;
            } else {
                b += s * Math.Sign(m);          
            }
            return b; 
        }

        public static double FindRoot(Func<double,double> f, double xl, double xu, double tol = 1e-8)
        {
            double fl = f(xl);
            if (Math.Abs(fl) < tol)
            {
                return xl;
            }

            double fu = f(xu);
            if (Math.Abs(fu) < tol)
            {
                return xu;
            }
            // If neither test passes within 30 iterations, the last xu is returned unconverged.
            int N = 30;
            double a = xl;
            double b = xu;
            // d = e = b - a, as the zBrent preconditions require.
            double d = b - a;
            double e = d;
            double fa = fl;

            // trial iterations
            for (int i = 0; i < N; i++)
            {
                // Argument mapping is xl → a, xu → b, a → c, fl → fa, fu → fb, fa → fc. f(xl) and
                // f(xu) must differ in sign.
                NLE.zBrent(ref xl, ref xu, ref a, ref d, ref e, ref fl, ref fu, ref fa, tol);
                fu = f(xu); // evaluate new point
                // After zBrent, xl holds the previous iterate, so this tests the last step size or
                // the residual.
                if ( (Math.Abs(xu - xl) < tol) || (Math.Abs(fu) < tol) ) break; // satisfaction
            }

            return xu;
        }
    }
}
