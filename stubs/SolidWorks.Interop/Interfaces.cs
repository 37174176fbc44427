// Stand-in for the CAD host's interop API (not the real host): the interfaces (with the members
// the add-in calls through them) and the notification delegates.
namespace SolidWorks.Interop.sldworks
{
    // ---- notification delegates ----
    public delegate int DSldWorksEvents_OnIdleNotifyEventHandler();
    public delegate int DSldWorksEvents_ActiveDocChangeNotifyEventHandler();
    public delegate int DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler();
    public delegate int DSldWorksEvents_DocumentLoadNotify2EventHandler(string docTitle, string docPath);
    public delegate int DSldWorksEvents_FileOpenNotify2EventHandler(string FileName);
    public delegate int DSldWorksEvents_FileOpenPostNotifyEventHandler(string FileName);
    public delegate int DSldWorksEvents_FileNewNotify2EventHandler(object NewDoc, int DocType, string TemplateName);
    public delegate int DSldWorksEvents_CommandOpenPreNotifyEventHandler(int Command, int UserCommand);
    public delegate int DSldWorksEvents_CommandCloseNotifyEventHandler(int Command, int reason);

    public interface ISldWorks
    {
        object ActiveDoc { get; }
        object NewDocument(string TemplateName, int PaperSize, double Width, double Height);
        void CloseDoc(string Name);
        int GetDocumentCount();
        bool GetUserPreferenceToggle(int UserPreferenceValue);
        void SetUserPreferenceToggle(int UserPreferenceValue, bool OnFlag);
        int GetUserPreferenceIntegerValue(int UserPreferenceValue);
        string GetUserPreferenceStringValue(int UserPreferenceValue);
        CommandManager GetCommandManager(int Cookie);
        bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie);
        bool CommandInProgress { get; set; }
        void GetRunningCommandInfo(out int CommandID, out string Title, out bool IsUiActive);
        bool RunCommand(int CommandID, string NewTitle);
        object GetMathUtility();
        object IFrameObject();
        string RevisionNumber();
    }

    public interface IModelDoc2
    {
        string GetTitle();
        int GetType();
        SketchManager SketchManager { get; }
        ModelDocExtension Extension { get; }
        FeatureManager FeatureManager { get; }
        object SelectionManager { get; }
        object ActiveView { get; }
        object FirstFeature();
        void ClearSelection2(bool All);
        bool EditUndo2(int Steps);
        bool EditRedo2(int Steps);
        void SketchAddConstraints(string IdStr);
        object AddDimension2(double X, double Y, double Z);
        object AddHorizontalDimension2(double X, double Y, double Z);
        object AddVerticalDimension2(double X, double Y, double Z);
        object AddRadialDimension2(double X, double Y, double Z);
        object AddDiameterDimension2(double X, double Y, double Z);
        SketchText InsertSketchText(double Ptx, double Pty, double Ptz, string Text, int Alignment,
            int FlipDirection, int HorizontalMirror, int WidthFactor, int SpaceBetweenChars);
        void ViewZoomTo2(double X1, double Y1, double Z1, double X2, double Y2, double Z2);
        void GraphicsRedraw2();
    }

    public interface IModelDocExtension
    {
        bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark,
            object Callout, int SelectOption);
        bool DeleteSelection2(int Options);
        object GetPersistReference3(object Dispatch);
        void StartRecordingUndoObject();
        bool FinishRecordingUndoObject2(string Name, bool Hidden);
        bool GetUserPreferenceToggle(int UserPreferenceValue, int UserPreferenceOption);
        bool SetUserPreferenceToggle(int UserPreferenceValue, int UserPreferenceOption, bool Value);
        int GetUserPreferenceInteger(int UserPreferenceValue, int UserPreferenceOption);
        bool SetUserPreferenceInteger(int UserPreferenceValue, int UserPreferenceOption, int Value);
        object AddSpecificDimension(double X, double Y, double Z, int DimType, ref int Error);
    }

    /// <summary>
    /// The host's ISketchManager has many more creation and editing members than the ones declared
    /// here.
    /// </summary>
    public interface ISketchManager
    {
        Sketch ActiveSketch { get; }
        bool AddToDB { get; set; }
        bool DisplayWhenAdded { get; set; }
        void InsertSketch(bool UpdateEditRebuild);
        SketchPoint CreatePoint(double X, double Y, double Z);
        SketchSegment CreateLine(double X1, double Y1, double Z1, double X2, double Y2, double Z2);
        SketchSegment CreateCenterLine(double X1, double Y1, double Z1, double X2, double Y2, double Z2);
        SketchSegment CreateArc(double Xc, double Yc, double Zc, double X1, double Y1, double Z1,
            double X2, double Y2, double Z2, short Direction);
        SketchSegment CreateCircle(double XC, double YC, double Zc, double Xp, double Yp, double Zp);
        SketchSegment CreateCircleByRadius(double Xc, double Yc, double Zc, double Radius);
        SketchSegment CreateEllipse(double XCenter, double YCenter, double ZCenter,
            double XMajor, double YMajor, double ZMajor, double XMinor, double YMinor, double ZMinor);
        SketchSegment CreateEllipticalArc(double XCenter, double YCenter, double ZCenter,
            double XMajor, double YMajor, double ZMajor, double XMinor, double YMinor, double ZMinor,
            double XStart, double YStart, double ZStart, double XEnd, double YEnd, double ZEnd, short Direction);
        SketchSegment CreateParabola(double XFocal, double YFocal, double ZFocal, double XApex, double YApex, double ZApex,
            double XStart, double YStart, double ZStart, double XEnd, double YEnd, double ZEnd);
        SketchSegment CreateSpline(object PointData);
        SketchSegment CreateSpline2(object PointData, bool SimulateNaturalEnds);
        object CreateCornerRectangle(double X1, double Y1, double Z1, double X2, double Y2, double Z2);
        object CreatePolygon(double XCenter, double YCenter, double ZCenter, double XEdge, double YEdge, double ZEdge,
            int Sides, bool Inscribed);
        bool CreateCircularSketchStepAndRepeat(double ArcRadius, double ArcAngle, int PatternNum, double PatternSpacing,
            bool PatternRotate, string DeleteInstances, bool RadiusDim, bool AngleDim, bool CreateNumOfInstancesDim);
        bool EditCircularSketchStepAndRepeat(double ArcRadius, double ArcAngle, int PatternNum, double PatternSpacing,
            bool PatternRotate, string DeleteInstances, bool RadiusDim, bool AngleDim, bool CreateNumOfInstancesDim,
            string InstancesToDelete = "");
        bool CreateLinearSketchStepAndRepeat(int NumX, int NumY, double SpacingX, double SpacingY,
            double AngleX, double AngleY, string DeleteInstances, bool XSpacingDim, bool YSpacingDim,
            bool AngleDim, bool CreateNumOfInstancesDimInXDir, bool CreateNumOfInstancesDimInYDir);
        bool SketchOffset2(double Offset, bool BothDirections, bool Chain, int CapEnds, int MakeConstruction, bool AddDimensions);
    }

    public interface ISketch
    {
        object GetSketchSegments();
        object GetSketchPoints2();
        int GetConstrainedStatus();
        SketchRelationManager RelationManager { get; }
        MathTransform ModelToSketchTransform { get; }
        bool Is3D();
    }

    /// <summary>The sketch type itself is an interface on the host, extending <see cref="ISketch"/>.</summary>
    public interface Sketch : ISketch
    {
    }

    public interface ISketchSegment
    {
        int GetType();
        string GetName();
        bool ConstructionGeometry { get; set; }
        int Style { get; set; }
        object GetRelations();
        bool Select4(bool Append, SelectData Data);
        Sketch GetSketch();
        object GetCurve();
        double GetLength();
        object GetID();
    }

    public interface ISketchLine
    {
        object GetStartPoint2();
        object GetEndPoint2();
    }

    public interface ISketchArc
    {
        object GetCenterPoint2();
        object GetStartPoint2();
        object GetEndPoint2();
        double GetRadius();
        int GetRotationDir();
        int IsCircle();
    }

    public interface ISketchEllipse
    {
        object GetCenterPoint2();
        object GetMajorPoint2();
        object GetMinorPoint2();
        object GetStartPoint2();
        object GetEndPoint2();
        int GetRotationDir();
    }

    public interface ISketchSpline
    {
        object GetPoints2();
    }

    public interface ISketchParabola
    {
        object GetFocalPoint2();
        object GetApexPoint2();
        object GetStartPoint2();
        object GetEndPoint2();
    }

    public interface ISketchText
    {
        object GetTextFormat();
        bool SetTextFormat(bool UseDoc, object TextFormat);
    }

    public interface ISketchPoint
    {
        double X { get; set; }
        double Y { get; set; }
        double Z { get; set; }
        object GetID();
        object GetRelations();
        bool Select4(bool Append, SelectData Data);
    }

    public interface ISketchRelation
    {
        int GetRelationType();
        object GetEntities();
        object GetDefinitionEntities2();
        object GetEntitiesType();
        bool Suppressed { get; set; }
    }

    public interface ISketchRelationManager
    {
        object GetRelations(int Filter);
    }

    public interface ISelectionMgr
    {
        int GetSelectedObjectCount2(int Mark);
        object GetSelectedObject6(int Index, int Mark);
        int GetSelectedObjectType3(int Index, int Mark);
    }


    public interface IModelView
    {
        bool EnableGraphicsUpdate { get; set; }
        void ZoomByFactor(double Factor);
    }

    public interface ICommandManager
    {
        bool GetGroupDataFromRegistry(int UserID, out object IdList);
        CommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position,
            bool IgnorePreviousVersion, ref int Errors);
        bool RemoveCommandGroup(int UserID);
        CommandTab AddCommandTab(int DocumentType, string Name);
        CommandTab GetCommandTab(int DocumentType, string Name);
        bool RemoveCommandTab(CommandTab Tab);
    }

    public interface ICommandGroup
    {
        object IconList { get; set; }
        object MainIconList { get; set; }
        bool HasToolbar { get; set; }
        bool HasMenu { get; set; }
        int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex,
            string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption);
        bool Activate();
        int get_CommandID(int Index);
    }

    public interface ICommandTab
    {
        CommandTabBox AddCommandTabBox();
    }

    public interface ICommandTabBox
    {
        bool AddCommands(object CommandIDs, object TextTypes);
    }

    public interface IDimension
    {
        double SystemValue { get; set; }
        int DrivenState { get; set; }
        string FullName { get; }
    }

    public interface IDisplayDimension
    {
        int Type2 { get; }
        bool Diametric { get; set; }
        Dimension GetDimension2(int Index);
        Annotation GetAnnotation();
    }

    public interface IAnnotation
    {
        object GetPosition();
        object GetAttachedEntities2();
        object GetAttachedEntities3();
    }

    public interface IMathUtility
    {
        object CreatePoint(object ArrayDataIn);
        object CreateVector(object ArrayDataIn);
        object CreateTransform(object ArrayDataIn);
    }

    public interface IMathPoint
    {
        object ArrayData { get; }
        object MultiplyTransform(object TransformObjIn);
    }

    public interface IMathVector
    {
        object ArrayData { get; }
        object MultiplyTransform(object TransformObjIn);
    }

    public interface IMathTransform
    {
        object ArrayData { get; }
        object Inverse();
    }

    public interface IFeature
    {
        string Name { get; set; }
        string GetTypeName2();
        object GetNextFeature();
        object GetSpecificFeature2();
        object GetFirstDisplayDimension();
        object GetNextDisplayDimension(object Cursor);
    }

    public interface IFeatureManager
    {
        object InsertRefPlane(int FirstConstraint, double FirstConstraintValue, int SecondConstraint,
            double SecondConstraintValue, int ThirdConstraint, double ThirdConstraintValue);
    }

    public interface IFrame
    {
        int GetHWnd();
    }

    public interface ICurve
    {
        bool GetEndParams(out double Start, out double End, out bool IsClosed, out bool IsPeriodic);
        object Evaluate2(double Parameter, int NumDerivs);
    }

    public interface ITextFormat
    {
        double CharHeight { get; set; }
    }
}
