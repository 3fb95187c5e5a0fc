/*
 * Records one generation run: whether it succeeded and each file path written.
 */
namespace Telvonex.Dalrofen.Dba.Configuration.Generators;

public class GenerationResult
{
    public bool Success { get; set; }
    public List<string> FilesGenerated { get; set; } = new();
    public List<string> Errors { get; set; } = new();
}
