/*
 * Wraps a scanned SAB/SAT file together with the entities built from its records, the subtype
 * definitions and references found, and one shared diagnostics list. The static factories build a
 * SabFile from bytes or text and choose a FormatProfile for it. They then hand both to
 * EntityParser, whose Parse builds the document. Get resolves pointer values by position in the
 * entity list. A failed lookup adds a message to Diagnostics rather than throwing, so that list
 * can keep growing after construction.
 */
using SabDecoder.Binary;
using SabDecoder.Model;
using SabDecoder.Parsing;
using SabDecoder.Records;
using SabDecoder.Schema;

namespace SabDecoder;

/// <summary>A decoded (or merely scanned) SAB/SAT document.</summary>
public sealed class SabDocument
{
	/// <summary>
	/// Indexed by record number, so a pointer value is used directly as a list index. A null slot
	/// is treated as the end marker record.
	/// </summary>
	private readonly List<Entity> _entities;

	internal SabDocument(SabFile file, FormatProfile profile, List<Entity> entities,
		List<SubtypeDefinition> subtypes, List<SubtypeReference> references, List<string> diagnostics)
	{
		File = file;
		Profile = profile;
		_entities = entities;
		Subtypes = subtypes;
		SubtypeReferences = references;
		Diagnostics = diagnostics;
	}

	public SabFile File { get; }
	public FileHeader Header => File.Header;
	public FormatProfile Profile { get; }
	public IReadOnlyList<SabRecord> Records => File.Records;
	public IReadOnlyList<Entity> Entities => _entities;
	public IReadOnlyList<SubtypeDefinition> Subtypes { get; }
	public IReadOnlyList<SubtypeReference> SubtypeReferences { get; }
	/// <summary>True when every subtype reference resolves to a definition (a necessary condition for every record to parse).</summary>
	public bool AllSubtypeReferencesResolved => SubtypeReferences.All(r => r.Resolved);
	/// <summary>Subtype blocks whose bodies are not interpreted.</summary>
	public IEnumerable<SubtypeDefinition> UninterpretedSubtypes => Subtypes.Where(d => !d.IsInterpreted);
	public List<string> Diagnostics { get; }

	public IEnumerable<Body> Bodies => _entities.OfType<Body>();
	/// <summary>
	/// A face is listed only when its surface is a SplineSurface whose definition is not
	/// interpreted. Other surface kinds are never listed.
	/// </summary>
	public IEnumerable<Face> FacesWithoutEvaluableSurface =>
		Bodies.SelectMany(b => b.Faces).Where(f => f.Surface is SplineSurface { Definition.IsInterpreted: false });
	public IEnumerable<Edge> EdgesWithoutEvaluableCurve =>
		Bodies.SelectMany(b => b.Edges).Where(e => e.Curve is IntCurve { Definition.IsInterpreted: false });

	/// <summary>Sets the placement transform on every body.</summary>
	public void SetPlacement(AffineTransform placement)
	{
		// Only Body entities are touched; every other entity keeps its state.
		foreach (Body b in Bodies)
			b.Placement = placement;
	}

	public IEnumerable<T> OfType<T>() where T : Entity => _entities.OfType<T>();

	public T? Get<T>(int index) where T : Entity => Get<T>(index, null, null);

	/// <summary>
	/// A negative index counts as no reference and returns null with no diagnostic. An index past
	/// the end, a null slot, or an entity of the wrong type each add one diagnostic and return
	/// null.
	/// </summary>
	internal T? Get<T>(int index, Entity? from, string? role) where T : Entity
	{
		if (index < 0)
			return null;
		if (index >= _entities.Count)
		{
			// For example, a call from record 5, an edge, with role "curve" and index 99 in a
			// 50-entity file gives "Record 5 (edge) points to record 99, beyond the end of the
			// file (field: curve)".
			Diagnostics.Add($"{Describe(from)} points to record {index}, beyond the end of the file{RoleText(role)}");
			return null;
		}

		Entity e = _entities[index];
		if (e is T typed)
			return typed;
		if (e is null)
			Diagnostics.Add($"{Describe(from)} points to the end marker at record {index}{RoleText(role)}");
		else
			Diagnostics.Add($"{Describe(from)} points to record {index} ({e.TypeName}) where a {typeof(T).Name} was expected{RoleText(role)}");

		return null;
	}

	private static string Describe(Entity? e) => e is null ? "A field" : $"Record {e.Index} ({e.TypeName})";

	private static string RoleText(string? role) => role is null ? "" : " (field: " + role + ")";

	public static SabDocument FromBinary(byte[] data) => FromFile(SabFile.FromBinary(data));
	public static SabDocument FromText(string text) => FromFile(SabFile.FromText(text));

	public static SabDocument FromFile(SabFile file)
	{
		// The profile is chosen from the file before parsing because the parser is constructed
		// with it.
		FormatProfile profile = FormatProfile.ForFile(file);
		return new EntityParser(file, profile).Parse();
	}
}
