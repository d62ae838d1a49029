/*
 * Enumerations of the document model and of the editor commands that act on it. Stored ones are
 * written by name (JsonOptions.Default), so members may be reordered but not renamed.
 */
namespace CaldeVio;

public enum DesignObjectType { Text, Image, Rectangle, RoundedRectangle, Ellipse, Line, Triangle, Diamond, Pentagon, Hexagon, Star, Heart, Plus, ArrowLeft, ArrowRight, SpeechBubble, Table, Group, Ole }
public enum GuideOrientation { Horizontal, Vertical }
public enum ImageFitMode { Fit, Fill, Stretch }
public enum TextFrameMode { AutoGrow, FixedFrame, FixedWithClip, FixedWithFontScale }
public enum TextWrapMode { None, TopAndBottom, Square }
public enum TextWrapSide { Both, Left, Right, Largest }
public enum VectorStrokeLineCap { Flat, Round, Square, Triangle }
public enum VectorStrokeLineJoin { Miter, Bevel, Round }
public enum AlignKind { Left, CenterHorizontal, Right, Top, CenterVertical, Bottom }
public enum ResizeHandle { TopLeft, Top, TopRight, Right, BottomRight, Bottom, BottomLeft, Left }
public enum CropHandle { TopLeft, Top, TopRight, Right, BottomRight, Bottom, BottomLeft, Left }
public enum GroupResizeHandle { TopLeft, Top, TopRight, Right, BottomRight, Bottom, BottomLeft, Left }
public enum DocumentColourRole { Fill, Outline, Text, Placeholder }
public enum DocumentPresetKind { Blank, Newsletter, BusinessCard, Flyer, Poster, Invitation, Labels, HalfFold, ZFold, RollFold }
public enum PreflightSeverity { Warning, Error }
/// <summary>Automatic and AutomaticPaper name the same mode: keep the printer's paper when the page fits, else ask for the page's size.</summary>
public enum PrintMediaMode { Automatic, AutomaticPaper = Automatic, MatchDocumentSize, SelectedPrinterPaper }
public enum LegacyPubImportMode { ExactVisual, Editable }
public enum TextLayoutOriginMode { None, Normal, TopLeft, NativeAligned, Shared, Unknown }
