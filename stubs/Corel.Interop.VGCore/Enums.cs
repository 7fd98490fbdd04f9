// Stand-in for the host's interop assembly Corel.Interop.VGCore (CorelDRAW's object model), see README.
// Written from the add-in's callers; it is not the vendor's library. Enumerations with the values the code uses;
// numbers are the ones the add-in's own constants fix (units mm 3 / point 14, shape types, PNG 802 ...).
namespace Corel.Interop.VGCore
{
    public enum cdrUnit { cdrInch = 1, cdrMillimeter = 3, cdrPoint = 14 }
    public enum cdrShapeType { cdrNoShape = 0, cdrRectangleShape = 1, cdrEllipseShape = 2, cdrCurveShape = 3, cdrPolygonShape = 4, cdrBitmapShape = 5, cdrTextShape = 6, cdrGroupShape = 7, cdrGuidelineShape = 9, cdrSymbolShape = 20 }
    public enum cdrTriState { cdrFalse = 0, cdrTrue = -1, cdrUndefined = -2 }
    public enum cdrFillType { cdrNoFill = 0, cdrUniformFill = 1, cdrFountainFill = 2 }
    public enum cdrOutlineType { cdrNoOutline = 0, cdrOutline = 1 }
    public enum cdrAlignment { cdrNoAlignment = 0, cdrLeftAlignment = 1, cdrRightAlignment = 2, cdrCenterAlignment = 3, cdrMixedAlignment = 6 }
    public enum cdrAntiAliasingType { cdrNoAntiAliasing = 0, cdrNormalAntiAliasing = 1 }
    public enum cdrCompressionType { cdrCompressionNone = 0 }
    public enum cdrExportRange { cdrCurrentPage = 1, cdrSelection = 2 }
    public enum cdrFilter { cdrTIFF = 0, cdrCDR = 1300, cdrPNG = 802, cdrSVG = 1345 }
    public enum cdrFlipAxes { cdrFlipHorizontal = 1, cdrFlipVertical = 2 }
    public enum cdrFontLine { cdrNoFontLine = 0, cdrMixedFontLine = 7 }
    public enum cdrImageType { cdrGrayscaleImage = 2, cdrRGBColorImage = 4, cdrCMYKColorImage = 5 }
    public enum cdrLineSpacingType { cdrPercentOfCharHeightLineSpacing = 0, cdrPointLineSpacing = 1 }
    public enum cdrOutlineLineCaps { cdrOutlineUndefinedLineCaps = -1, cdrUndefinedLineCaps = -1, cdrOutlineButtLineCaps = 0 }
    public enum cdrOutlineLineJoin { cdrOutlineUndefinedLineJoin = -1, cdrUndefinedLineJoin = -1, cdrOutlineMiterLineJoin = 0, cdrOutlineRoundLineJoin = 1, cdrRoundLineJoin = 1 }
    public enum cdrReferencePoint { cdrCenter = 9 }
    public enum cdrSegmentType { cdrLineSegment = 0, cdrCurveSegment = 1 }
    public enum cdrTextCharSet { cdrCharSetMixed = -1, cdrCharSetDefault = 1 }
    public enum cdrTextLanguage { cdrLanguageNone = 0 }
    public enum cdrTextPropertySet { cdrTextPropertyAll = 0 }
    public enum cdrTextTabAlignment { cdrTextTabLeft = 0 }
    public enum cdrTextType { cdrArtisticText = 0, cdrParagraphText = 1 }
    public enum cdrTransparencyType { cdrNoTransparency = 0, cdrUniformTransparency = 1 }
    // Named only by unused aliases (003 CorelHost.Preview3D.cs); they must exist.
    public enum cdrVertexType { }
    public enum cdrTransformationType { }
    public enum cdrTextSizeUnit { }
    public enum cdrPropertyType { }
    public enum cdrImportFilter { }
    public enum cdrExportFilter { }
    public enum cdrAngleUnit { }
}
