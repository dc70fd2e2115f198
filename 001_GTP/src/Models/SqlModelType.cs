/*
 * Kinds of SQL model components that a SqlModel entry can describe.
 */
namespace GTP.Models
{
    public enum SqlModelType
    {
        BaseModel,
        Tokenizer,
        SqlSpecialized
    }
}
