using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace GymControl.App.Infra;

/// <summary>Lo mínimo de MVVM: avisar que cambió un campo y comandos que no
/// necesitan un paquete para ser implementados.</summary>
public abstract class Observable : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T campo, T valor, [CallerMemberName] string? nombre = null)
    {
        // An equal value raises no notice, and the false return lets callers skip their extra
        // notices.
        if (EqualityComparer<T>.Default.Equals(campo, valor)) return false;
        campo = valor;
        Avisar(nombre);
        return true;
    }

    protected void Avisar([CallerMemberName] string? nombre = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nombre));
}

/// <summary>Comando sencillo (síncrono). WPF redibuja el botón solo cuando ocurre
/// cualquier cosa en pantalla; eso alcanza para un gimnasio.</summary>
public sealed class Comando : ICommand
{
    private readonly System.Action<object?> ejecutar;
    private readonly System.Func<object?, bool>? puede;

    public Comando(System.Action<object?> ejecutar, System.Func<object?, bool>? puede = null)
    {
        this.ejecutar = ejecutar;
        this.puede = puede;
    }

    public Comando(System.Action ejecutar, System.Func<bool>? puede = null)
        : this(_ => ejecutar(), puede == null ? null : _ => puede()) { }

    /// <summary>
    /// Commands are only re-queried when WPF raises RequerySuggested, so CanExecute may be stale
    /// until the next input.
    /// </summary>
    public event System.EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? p) => puede?.Invoke(p) ?? true;
    public void Execute(object? p) => ejecutar(p);
}

/// <summary>Comando asíncrono: bloquea el botón mientras corre y avisa si falla.
/// Para huella y red, que nunca deben congelar la pantalla.</summary>
public sealed class ComandoAsync : ICommand
{
    private readonly System.Func<object?, System.Threading.Tasks.Task> ejecutar;
    private readonly System.Func<object?, bool>? puede;
    private bool _corriendo;

    public ComandoAsync(System.Func<object?, System.Threading.Tasks.Task> ejecutar, System.Func<object?, bool>? puede = null)
    {
        this.ejecutar = ejecutar;
        this.puede = puede;
    }

    public ComandoAsync(System.Func<System.Threading.Tasks.Task> ejecutar)
        : this(_ => ejecutar()) { }

    public event System.EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? p) => !_corriendo && (puede?.Invoke(p) ?? true);

    /// <summary>
    /// async void is needed to fit ICommand. All exceptions are caught here, because one that
    /// escaped would not reach any caller.
    /// </summary>
    public async void Execute(object? p)
    {
        // The command is marked as running before awaiting, so a second click while it runs is
        // refused by CanExecute.
        _corriendo = true;
        CommandManager.InvalidateRequerySuggested();
        try { await ejecutar(p); }
        catch (System.Exception ex) { Dialogo.Error(ex.Message); }
        finally { _corriendo = false; CommandManager.InvalidateRequerySuggested(); }
    }
}
