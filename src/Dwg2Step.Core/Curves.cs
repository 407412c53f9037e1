/*
 * Curve kinds are immutable records that share the empty ICurve marker interface, so callers can
 * hold any curve and switch on its concrete type. Conic and helix records are placed by an
 * AxisPlacement, while a line uses a point and a direction. Record equality compares the
 * BSplineCurve array members by reference, so two splines with equal contents in separate arrays
 * are not equal.
 */
namespace Dwg2Step.Core;

/// <summary>Curve geometry.</summary>
public interface ICurve { }

public sealed record LineCurve(
    (double X, double Y, double Z) Point,
    (double X, double Y, double Z) Direction) : ICurve;

public sealed record CircleCurve(
    AxisPlacement Axis,
    double Radius) : ICurve;

public sealed record EllipseCurve(
    AxisPlacement Axis,
    double SemiAxis1,
    double SemiAxis2) : ICurve;

public sealed record HyperbolaCurve(
    AxisPlacement Axis,
    double SemiAxis,
    double SemiImagAxis) : ICurve;

public sealed record ParabolaCurve(
    AxisPlacement Axis,
    double FocalDist) : ICurve;

public sealed record HelixCurve(
    AxisPlacement Axis,
    double Radius,
    double Pitch) : ICurve;

/// <summary>
/// Rational or non-rational B-spline curve, given by control points, distinct knots and their multiplicities.
/// </summary>
public sealed record BSplineCurve(
    int Degree,
    (double X, double Y, double Z)[] ControlPoints,
    double[] Knots,
    int[] Multiplicities,
    bool Closed,
    bool Rational,
    double[]? Weights) : ICurve;
