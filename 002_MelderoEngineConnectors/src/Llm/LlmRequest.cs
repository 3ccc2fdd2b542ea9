/*
 * Message roles and effort levels for language-model requests.
 */
namespace Meldero.Engine.Connectors.Llm;

public enum LlmRole { System, User, Assistant }
public enum LlmEffort { Low, Medium, High, Epic }
