/*
 * Models a performance tweak the user can pick. Id, title, description and an advanced flag are
 * fixed at construction, and only Selected changes. Selected raises PropertyChanged so bound UI
 * updates when it is set. Create returns the full catalogue of fourteen options in a fixed order.
 * The last six are marked advanced and carry stronger warnings in their descriptions.
 */
using System.ComponentModel;
namespace BelraRex.Performance;
public sealed class BoostOption : INotifyPropertyChanged
{
    /// <summary>
    /// Backing field for Selected; it starts false, so every option begins unchecked.
    /// </summary>
    private bool selected;
    /// <summary>
    /// advanced defaults to false; among Create's entries only the last six pass true.
    /// </summary>
    public BoostOption(string id, string title, string description, bool advanced = false)
    { Id = id; Title = title; Description = description; Advanced = advanced; }
    /// <summary>
    /// Id values in Create are short lowercase keys, distinct across the list, while Title and
    /// Description hold the Spanish text shown to the user.
    /// </summary>
    public string Id { get; } public string Title { get; } public string Description { get; }
    public bool Advanced { get; }
    /// <summary>
    /// No equality check is made, so every assignment raises PropertyChanged, including one that
    /// stores the value already held.
    /// </summary>
    public bool Selected { get => selected; set { selected = value; PropertyChanged?.Invoke(this, new(nameof(Selected))); } }
    /// <summary>
    /// Raised through a null-conditional call, so setting Selected with no subscribers does nothing
    /// extra.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Each call makes new instances, so Selected state is never shared between two lists returned
    /// by separate calls.
    /// </summary>
    public static List<BoostOption> Create() => [
        new("animations","Reducir animaciones de ventanas","Desactiva la animación al minimizar y maximizar. Windows puede requerir cerrar sesión para reflejarlo.")
        ,new("transparency","Desactivar transparencias de Windows","Desactiva transparencias del escritorio. Conserva el valor previo para restaurarlo.")
        ,new("gpu","GPU de alto rendimiento","Preferencia gráfica de Windows para los ejecutables de MU. Se conserva el valor anterior.")
        ,new("priority","Prioridad de MU","Prioridad AboveNormal solo para MU. No utiliza prioridad Realtime ni modifica procesos del sistema.")
        ,new("capture","Desactivar captura en segundo plano","Desactiva Game DVR del usuario. Afecta las capturas automáticas de Xbox Game Bar.")
        ,new("gamemode","Modo Juego de Windows","Activa la preferencia Modo Juego para el usuario actual.")
        ,new("keyboard","Repetición del teclado","Repetición más rápida y demora mínima al mantener una tecla. No acelera la red ni garantiza menor latencia del juego.")
        ,new("power","Plan de alto rendimiento","Crea un plan propio. Puede aumentar consumo, temperatura y uso de batería.")
        ,new("cores","Mantener núcleos disponibles","Desactiva core parking en el plan propio mientras está seleccionado. No cambia la configuración de arranque del procesador.",true)
        ,new("background","Reducir prioridad de apps elegidas","Solo las aplicaciones que marques en RAM; no toca servicios de Windows ni antivirus.",true)
        ,new("sysmain","Pausar SysMain / SuperFetch","Detiene SysMain y guarda su inicio original. Puede ralentizar cargas; necesita administrador.",true)
        ,new("search","Pausar indexación de Windows","Detiene Windows Search. La búsqueda puede funcionar peor; se guarda su estado para restaurarlo.",true)
        ,new("counters","Desactivar contadores de diagnóstico","Opción avanzada: desactiva contadores PerfOS y PerfProc. Afecta herramientas de diagnóstico; puede requerir reiniciar.",true)
        ,new("lastaccess","Desactivar registro de último acceso","Cambia la política NTFS de última lectura. Puede afectar herramientas de copia de seguridad; no garantiza más FPS.",true)
    ];
}
