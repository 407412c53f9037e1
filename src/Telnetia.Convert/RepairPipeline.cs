using System;
using Dwg2Step.Core;
using Dwg2Step.Repairs;

namespace Telnetia.Convert
{
    /// <summary>
    /// The staged repair pipeline run on every imported body: the low-risk micro
    /// fixes, seam stitching + band splitting, and the per-surface orientation /
    /// swept-primitive reconciles.
    ///
    /// Band splitting, rim splitting and sphere orientation can each be switched off
    /// by setting DWG2STEP_SPLIT_BANDS, DWG2STEP_SPLIT_RIMS or DWG2STEP_SPHERE_ORIENT
    /// to "0".
    /// </summary>
    public static class RepairPipeline
    {
        /// <summary>
        /// Runs every repair step in a fixed order on one body. Each step works on the state the
        /// step before it left behind, so moving a call can change what later steps see.
        /// </summary>
        public static void Run(ISolid body, Action<string> warn)
        {
            // One context is shared by all three step groups, so they all operate on the same body
            // and report through the same warn callback.
            var ctx = new RepairContext(body, warn);
            var micro = new MicroTopology(ctx);
            var seams = new SeamsAndBands(ctx);
            var orientation = new FaceOrientation(ctx);

            // Low-risk micro-topology fixes.
            micro.SnapSeamVertices();
            micro.DropSpurs();
            micro.HealSliverFaces();
            micro.UnpinchLoops();
            orientation.ReconcileConeTips();

            // Seam stitching + band splitting.
            seams.InsertSeams();

            // Only the exact value "0" turns a step off. An unset variable, an empty value or any
            // other text leaves the step on.
            if (Environment.GetEnvironmentVariable("DWG2STEP_SPLIT_BANDS") != "0")
                seams.SplitSeamedBands();

            if (Environment.GetEnvironmentVariable("DWG2STEP_SPLIT_RIMS") != "0")
                seams.SplitDetailedRims();

            // Runs after the optional splits, so it sees whatever loops they produced, or the
            // unsplit ones when they are turned off.
            micro.MergeTouchingLoops();

            if (Environment.GetEnvironmentVariable("DWG2STEP_SPHERE_ORIENT") != "0")
                orientation.OrientSphereBounds();

            // Per-surface orientation + swept-primitive reconciles.
            orientation.OrientCylinderBounds();
            orientation.RevolveSpindleCaps();
        }
    }
}
