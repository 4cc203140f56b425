/*
 * Four file kinds: ST header, ST source, JSON source, template.
 */
namespace SourceGenerator.Infrastructure.Target
{
		public enum SourceGenFileEnum { ST_HEADER, ST_SOURCE, JSON_SOURCE, TEMPLATE };

}
