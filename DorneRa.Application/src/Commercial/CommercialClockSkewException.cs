/*
 * Message-only exception; it adds no members to Exception.
 */
using System;

namespace DorneRa.Application.Commercial;

public sealed class CommercialClockSkewException(string message) : Exception(message);
