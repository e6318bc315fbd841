namespace GymControl.App.ViewModels;

// Línea de un plan del gimnasio, ya lista para la grilla. Lleva el Pase de
// verdad.
public sealed record FilaPase(GymControl.Core.Pase Pase, string Tipo, string Vigencia, string Monto, bool Vigente);
