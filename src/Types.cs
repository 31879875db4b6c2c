/*
 * Declares enumerations and one delegate type; nothing here holds logic. Every member has an
 * explicit value, and several enums skip numbers (MaterialType goes 0, 1, 3, 4, 10, 11, 12, 100).
 * Code that stores, casts or compares these integers therefore depends on the values exactly as
 * written, not on declaration order.
 */
using System;

namespace MivoVo
{
    /// <summary>
    /// Handler signature for farm notifications: the sending object plus a FarmEventArgs that
    /// carries the details.
    /// </summary>
    public delegate void FarmEventHandler(object source, FarmEventArgs e);

    /// <summary>
    /// The member names match the unit strings that Utils.DisplayUnitsToModelUnits and
    /// ModelUnitsToDisplayUnits compare against, so a name from ToString on this enum converts
    /// correctly. Meters is the unit those methods treat as the model unit.
    /// </summary>
    public enum DisplayUnitType
    {
        Meters = 0,
        Millimeters = 1,
        Inches = 2,
        Feet = 3
    }
    public enum ExportType
    {
        /// <summary>
        /// Numbering starts at 1, so default(ExportType), which is 0, is not a named member. The
        /// three integer formats sit apart from the members numbered from 100.
        /// </summary>
        Jpg = 1,
        Png = 2,
        Tif = 3,

        // Floating Point!
        Exr = 100,
        Hdr = 101,
        Pfm = 102
    }

    public enum OutputType
    {
        Png = 0,
        PngWithAlpha = 1,
        ArNative = 2
    }

    public enum CameraProjectionType
    {
        kPerspective = 0,
        k2PointPerspective = 1,
        kGeneralPurpose = 2,
    }

    public enum BranchVMappingType
    {
        Scaled = 0,
        PerSegment = 1,
        PerBranch = 2
    }

    public enum BendType
    {
        Standard = 0,
        Horizontal = 1,
        SCurve = 2,
        Hook = 3
    }

    public enum RenderDestination
    {
        Local = 0,
        Farm = 1,
    }

    /// <summary>
    /// Every code is negative, which leaves zero and positive integers free for results that are
    /// not errors.
    /// </summary>
    public enum ErrorCode
    {
        OutOfRange = -1,
        Duplicate = -2,
        InvalidName = -3,
        InvalidBitmap = -4,
        FailedToReleaseLock = -97,
        FailedToAcquireLock = -98,
        Locked = -99
    }

    public enum WhatBits
    {
        /// <summary>
        /// Each member after None is a single distinct bit, so members combine with | and are
        /// tested with &amp;. The enum has no Flags attribute, so ToString on a combination that
        /// matches no member returns the number.
        /// </summary>
        None = 0,
        Geometry = 0x00000001,
        Materials = 0x00000002,
        Textures = 0x00000004,
        Sun = 0x00000008,
        Sky = 0x00000010,
        Lights = 0x00000020,
        Hdr = 0x00000040,
        ObjectProperties = 0x00000080,
        Cameras = 0x00000100,
        UserData = 0x00000200,
        Layers = 0x00000400,
        Lighting = 0x00000800,
        RenderSettings = 0x00001000,
        Scene = 0x00002000,
        PlantDefs = 0x00004000,
        Plants = 0x00008000,
        Background = 0x00010000,
        ClippingPlanes = 0x00020000,
        ObjectsChanged = 0x00040000,
        Groundcover = 0x00080000,
        InstanceDefs = 0x00100000,
        Instances = 0x00200000,
        Meshes = 0x00400000,
        Triangles = 0x00800000,
        Shapes = 0x01000000,
        Rebox = 0x02000000,
        /// <summary>
        /// Sets each of the 31 low bits, which covers every flag above and any bit up to
        /// 0x40000000. The sign bit stays clear, so the value remains positive.
        /// </summary>
        All = 0x7FFFFFFF,
    }

    public enum MaterialType
    {
        Standard = 0,
        Metal = 1,
        Refractive = 3,
        Scattering = 4,
        Blended = 10,
        Coated = 11,
        Tile = 12,
        SolidTexture = 100
    }

    public enum SkyType
    {
        Sun = 0,
        Hdr = 1
    }

    public enum AlphaUsageType
    {
        None = 0,
        Mask = 1,
        Data = 2
    }

    public enum NativeImageChunkType
    {
        Comment = 0,
        Version = 1,
        Resolution = 2,
        Exposure = 3,
        Metadata = 10,
        Thumbnail = 20,
        ChannelName = 0xFF,
        Channel = 0x100,
        LuminanceMap = 0x400,
        AlphaMap = 0x800,
        Albedo = 0x802,
        Normals = 0x803,
        Background = 0x806,
        Scanline = 0xFFFF,
        /// <summary>
        /// This is the only negative member. The other values are not contiguous either (Scanline
        /// is 0xFFFF), so casting an arbitrary integer to this enum can yield an unnamed value.
        /// </summary>
        EndChunk = -1
    }

    public enum ConstraintType
    {
        Time = 0,
        Iterations = 1,
    }

    public enum BumpType
    {
        None = 0,
        Map = 1,
        NormalMap = 2,
        Sandpaper = 3,
        Rubble = 4,
        Wrinkled = 5
    }

    public enum TextureComponent
    {
        Color = 0,
        Opacity = 1
    }

    public enum TextureFileComponent
    {
        Unknown = 0,
        Color = 1,
        Roughness = 2,
        Smoothness = 3,
        Normal = 4,
        Bump = 5
    }

    public enum BumpMapType
    {
        Bump = 0,
        Normal = 1
    }

    public enum DecalProjectionType
    {
        Depth = 0,
        Forward = 1,
        Backward = 2,
        ForwardAndBackward = 3
    }

    public enum FarmEventType
    {
        /// <summary>
        /// Numbered 0 to 15 without gaps: node events first, then job events, then task events.
        /// </summary>
        NodeAdded = 0,
        NodeSuspended = 1,
        NodeResumed = 2,
        NodeDeleted = 3,
        NodeRunning = 4,
        NodeIdled = 5,
        JobCreated = 6,
        JobStarted = 7,
        JobSuspended = 8,
        JobResumed = 9,
        JobCompleted = 10,
        JobDeleted = 11,
        TaskCreated = 12,
        TaskLatched = 13,
        TaskReleased = 14,
        TaskDeleted = 15,
    }

    public enum LightDirectionType
    {
        Down = 0,
        Normal = 1,
        ReverseNormal = 2,
        Up = 3,
        Custom = 4
    }

    public enum LightPowerUnits
    {
        Lumens = 0,
        CandelasPerMeterSquared = 1
    }


    public enum LeafType
    {
        Billboard = 0,
        CrossedBillboard = 1
    }

    public enum LeafAspect
    {
        Free = 0,
        MatchTexture = 1,
        Lock = 2,
    }

    public enum MappingProjection
    {
        Box = 0,
        Planar = 1
    }

    public enum ProjectionType
    {
        kUseCamera = 0,
        kPanorama = 1
    }

    public enum SolidTextureType
    {
        Turbulence = 0,
        Sine = 1,
        Cylinder = 2,
        Triangle = 3
    }
}
