// Stand-in for the CAD host's interop API (not the real host): the constants (swconst) the add-in uses.
// Values the add-in casts or compares numerically are kept; the rest are just distinct.
namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e { swDocNONE = 0, swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3 }

    [System.Flags]
    public enum swCommandItemType_e { swMenuItem = 1, swToolbarItem = 2 }

    public enum swCommandTabButtonTextDisplayStyle_e
    {
        swCommandTabButton_NoText = 0, swCommandTabButton_TextBelow = 1, swCommandTabButton_TextHorizontal = 2
    }

    public enum swConstrainedStatus_e
    {
        swUnknownConstraint = 1, swUnderConstrained = 2, swFullyConstrained = 3, swOverConstrained = 4,
        swNoSolution = 5, swInvalidSolution = 6, swAutosolveOff = 7
    }

    /// <summary>
    /// This stub lists only part of the host's constraint types, and the host's enum has further
    /// members.
    /// </summary>
    public enum swConstraintType_e
    {
        swConstraintType_INVALIDCTYPE = 0,
        swConstraintType_DISTANCE = 1,
        swConstraintType_ANGLE = 2,
        swConstraintType_RADIUS = 3,
        swConstraintType_HORIZONTAL = 4,
        swConstraintType_VERTICAL = 5,
        swConstraintType_TANGENT = 6,
        swConstraintType_PARALLEL = 7,
        swConstraintType_PERPENDICULAR = 8,
        swConstraintType_COINCIDENT = 9,
        swConstraintType_CONCENTRIC = 10,
        swConstraintType_SYMMETRIC = 11,
        swConstraintType_ATMIDDLE = 12,
        swConstraintType_ATINTERSECT = 13,
        swConstraintType_SAMELENGTH = 14,
        swConstraintType_DIAMETER = 15,
        swConstraintType_FIXED = 17,
        swConstraintType_COLINEAR = 27,
        swConstraintType_CORADIAL = 28,
        swConstraintType_SKETCHOFFSET = 47,
        swConstraintType_PATTERNED = 57,
        swConstraintType_EQUALCURVATURE = 62,
        swConstraintType_SMOOTH = 83,
    }

    public enum swSketchRelationType_e
    {
        swSketchREL_HORIZONTAL = 4,
        swSketchREL_VERTICAL = 5,
        swSketchREL_TANGENT = 6,
        swSketchREL_PARALLEL = 7,
        swSketchREL_PERPENDICULAR = 8,
        swSketchREL_COINCIDENT = 9,
        swSketchREL_CONCENTRIC = 10,
        swSketchREL_SYMMETRIC = 11,
        swSketchREL_ATMIDDLE = 12,
        swSketchREL_EQUAL_LENGTH = 14,
        swSketchREL_FIX = 17,
        swSketchREL_COLINEAR = 27,
        swSketchREL_OFFSET = 47,
        swSketchREL_PATTERNED = 57,
        swSketchREL_EQUALCURVATURE = 62,
    }

    public enum swSketchRelationFilterType_e { swAll = 0, swDangling = 1, swOverDefining = 2, swExternal = 3 }

    public enum swSketchSegments_e
    {
        swSketchLINE = 0, swSketchARC = 1, swSketchELLIPSE = 2, swSketchSPLINE = 3, swSketchTEXT = 4, swSketchPARABOLA = 5
    }

    public enum swDeleteSelectionOptions_e { swDelete_Absorbed = 1, swDelete_Children = 2, swDelete_Advanced = 4 }

    public enum swDimensionDrivenStateOption_e
    {
        swDimensionDrivenStateOption_Unknown = 0, swDimensionDrivenStateOption_Driven = 1, swDimensionDrivenStateOption_Driving = 2
    }

    public enum swDimensionDrivenState_e { swDimensionDrivenUnknown = 0, swDimensionDriven = 1, swDimensionDriving = 2 }

    public enum swDimensionType_e
    {
        swDimensionTypeUnknown = 0,
        swOrdinateDimension = 1,
        swLinearDimension = 2,
        swAngularDimension = 3,
        swArcLengthDimension = 4,
        swRadialDimension = 5,
        swDiameterDimension = 6,
        swHorOrdinateDimension = 7,
        swVertOrdinateDimension = 8,
        swZAxisDimension = 9,
        swChamferDimension = 10,
        swHorLinearDimension = 11,
        swVertLinearDimension = 12,
        swScalarDimension = 13,
        swDimensionTypeRadialLinear = 14,
        swDimensionTypeDiametricLinear = 15,
    }

    public enum swDwgPaperSizes_e { swDwgPaperAsize = 0, swDwgPaperAsizeVertical = 1, swDwgPaperBsize = 2 }

    public enum swLineStyles_e
    {
        swLineCONTINUOUS = 0, swLineHIDDEN = 1, swLinePHANTOM = 2, swLineCHAIN = 3, swLineCENTER = 4, swLineSTITCH = 5
    }

    public enum swPropertyManagerPageCloseReasons_e
    {
        swPropertyManagerPageClose_UnknownReason = 0, swPropertyManagerPageClose_Okay = 1,
        swPropertyManagerPageClose_Cancel = 2, swPropertyManagerPageClose_ParentClosed = 3,
        swPropertyManagerPageClose_Closed = 4, swPropertyManagerPageClose_UnknownReason2 = 5,
        swPropertyManagerPageClose_Apply = 6, swPropertyManagerPageClose_Preview = 7,
        swPropertyManagerPageClose_UserEscape = 8
    }

    public enum swRefPlaneReferenceConstraints_e
    {
        swRefPlaneReferenceConstraint_Parallel = 1, swRefPlaneReferenceConstraint_Perpendicular = 2,
        swRefPlaneReferenceConstraint_Coincident = 4, swRefPlaneReferenceConstraint_Distance = 8,
        swRefPlaneReferenceConstraint_Angle = 16
    }

    /// <summary>
    /// Only some of the host's selection types appear in this stub, while the host's enum has many
    /// more members, so code that names any other selection type does not compile against it.
    /// </summary>
    public enum swSelectType_e
    {
        swSelNOTHING = 0, swSelEDGES = 1, swSelFACES = 2, swSelVERTICES = 3, swSelDATUMPLANES = 4,
        swSelDATUMAXES = 5, swSelDATUMPOINTS = 6, swSelSKETCHES = 9, swSelSKETCHSEGS = 10,
        swSelSKETCHPOINTS = 11, swSelDIMENSIONS = 14, swSelNOTES = 15, swSelSKETCHTEXT = 33,
        swSelEXTSKETCHPOINTS = 72, swSelSKETCHRELATIONS = 77,
    }

    public enum swUserPreferenceIntegerValue_e
    {
        swUnitsLinear = 27, swUnitsLinearDecimalPlaces = 28, swUnitsAngular = 29, swUnitsAngularDecimalPlaces = 30
    }

    public enum swUserPreferenceOption_e { swDetailingNoOptionSpecified = 0 }

    public enum swUserPreferenceStringValue_e { swDefaultTemplatePart = 8, swDefaultTemplateAssembly = 9, swDefaultTemplateDrawing = 10 }

    /// <summary>
    /// The host defines a large set of user preference toggles, but this stub keeps just two, so
    /// other toggles cannot be named here.
    /// </summary>
    public enum swUserPreferenceToggle_e
    {
        swInputDimValOnCreate = 10,
        swShowErrorsEveryRebuild = 89,
    }
}

namespace SolidWorks.Interop.swpublished
{
    /// <summary>Stand-in for the host's add-in entry interface.</summary>
    public interface SwAddin
    {
        bool ConnectToSW(object ThisSW, int cookie);
        bool DisconnectFromSW();
    }
}
