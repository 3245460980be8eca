namespace SelvoMex.App.Controls.Odontogram;

/// <summary>
/// Direction in which dental focus travels. Left and right keep the patient's viewpoint,
/// matching the arrow keys and the numeric pad so the three input paths never disagree about
/// which tooth lies where.
/// </summary>
public enum ToothNavigationDirection { Left, Right, Up, Down }
