namespace SelvoMex.App.ViewModels.Patients;

/// <summary>Child/adult/mixed dentition mode (model note: «adulte / enfant / mixte»). A display concern: the chart component switches its DT catalog, this does not restrict tooth saving.</summary>
public enum DentitionMode
{
    /// <summary>Permanent dentition (FDI 11–48).</summary>
    Adult = 0,

    /// <summary>Deciduous dentition (FDI 51–85).</summary>
    Child = 1,

    /// <summary>Both dentitions at once (patients in between, FDI 11–48 and 51–85).</summary>
    Mixed = 2
}
