using System.ComponentModel;

namespace SourceGenerator.PublicComponents;

/// <summary>
/// Represents the value of certain declared channel properties of devices and their subcomponents 
/// </summary>
public class ChannelProperty
{
    /// <summary>
    /// ID of the property in the <see cref="TargetTemplate"/>
    /// </summary>
    public required int Id { get; init; }
    /// <summary>
    /// Value of the channel property
    /// </summary>
    public required string Value { get; init; }
    /// <summary>
    /// Value assigned for the property when it is first initialized.
    /// </summary>
    public string? DefaultValue { get; init; }
    /// <summary>
    /// Id which is used in the targets, which visualization can handle the values of the device
    /// </summary>
    public string? VisuId { get; init; }
    /// <summary>
    /// Used only for standart modules from the target, to identify the settings of the task that should manipulate with representation of this module data
    /// </summary>
    /// <remarks>
    /// In some cases, for example, the number of readed/writed bits of a COM port may depend on the value of this property.<br />
    /// For some modules, port activity can be suppressed by enabling this parameter in the respective task.<br />
    /// <br />
    /// Note : library will not throw error if this property didn't attach to any task.<br />
    /// You need to bind this property to task by yourself or access to first or last task in <see cref="ProjectNodeContainer"/>
    /// </remarks>
    /// <example><see cref="Id"/> = 103301 (declared as variable <c>_SysJournal_EnableSystem</c> in the target) with a value of false means that
    /// <br />
    /// <list type="bullet"> 
    /// <item>Records "from the PLC" will be switched off (this property) </item>
    /// <item>All records will be stopped if this property is set to false (in some task) and <c>_SysJournal_EnableSystem</c> is false</item>
    /// </list>
    /// </example>
    public bool? ForcedAsInput { get; init; }
    /// <summary>
    /// Secondary channal properties to manage values represented by bits or another primitive scalar types
    /// </summary>
    public IReadOnlyCollection<ChannelProperty>? SubProperties { get; init; }
    /// <summary>
    /// Index of the bit in dodule represent.
    /// </summary>
    /// <remarks>
    /// Not used in modules with RS232 and RS422/RS485 drivers
    /// to create variables can only be <see cref="int"/>, or enum with any base type<br />
    /// You can represent value as enum of combined flags
    /// </remarks>
    public int? BitNumber { get; init; }
    /// <summary>
    /// Used only for standart modules from the target, to identify the settings of the task that should manipulate with representation of this module data
    /// </summary>
    /// <remarks>
    /// The value of this field must match the task name from which the  <see cref="ProjectNodeStandart"/> was instantiated
    /// <br/>
    /// Module may skip data updation if property <see cref="ForcedAsInput"/> has been set to true for task specified here; so data may only be sent to targeted modules.<br />
    /// <br />
    /// If you didn't specific a task in the <see cref="ChannelProperty"/> with <see cref="ForcedAsInput"/> set as true throw an error on command
    /// <c>MakeAndSaveSources</c> library class.<br />
    /// <br />
    /// In the other place of library accepted in default scenario(task list sorted at default way, task name is default)
    /// </remarks>
    public string? SyncTask { get; init; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ChannelProperty"/> class.
    /// </summary>
    public ChannelProperty()
    {
    }
}
