/* Stand-in for the native metaparse library, which can't be had here. It reads a gcsv IMU log:
 * "GYROFLOW IMU LOG", key,value tags, t,gx,gy,gz,ax,ay,az[,mx,my,mz], a sample a line. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef void (*callback)(const uint8_t *ptr, int len, uint8_t flag);

static void send(callback cb, const char *text, uint8_t flag)
{
    cb((const uint8_t *)text, (int)strlen(text), flag);
}

static void quoted(FILE *out, const char *prefix, const char *text)
{
    fprintf(out, "%s\"", prefix);
    for (; *text; text++)
        fprintf(out, strchr("\"\\", *text) ? "\\%c" : "%c", *text);
    fputc('"', out);
}

static void vector(FILE *out, const char *name, const double *v, double scale)
{
    fprintf(out, ",\"%s\":[%.15g,%.15g,%.15g]", name, v[0] * scale, v[1] * scale, v[2] * scale);
}

int parsebuffer(const uint8_t *buffer, int len, callback cb, uint8_t flags)
{
    double scale[] = {1, 1, 1, 1}, v[10];
    char *text = malloc(len + 1), *line, *next, *end, *tags, *imu;
    size_t tagsLen, imuLen;
    FILE *tagsOut = open_memstream(&tags, &tagsLen), *imuOut = open_memstream(&imu, &imuLen);
    int columns = 0, result = 0, n;
    memcpy(text, buffer, len);
    text[len] = 0;
    fputc('{', tagsOut);
    fputc('[', imuOut);
    for (line = text; line; line = next)
    {
        if ((next = strchr(line, '\n')))
            *next++ = 0;
        line[strcspn(line, "\r")] = 0;
        if (line == text && strcmp(line, "GYROFLOW IMU LOG"))
        {
            send(cb, "not a GYROFLOW IMU LOG", 0);
            result = -1;
            break;
        }
        if (line == text || !*line)
            continue;
        if (!columns && !strncmp(line, "t,", 2))
            columns = strstr(line, ",mx") ? 10 : 7;
        else if (!columns && (end = strchr(line, ',')))
        {
            *end++ = 0;
            quoted(tagsOut, ftell(tagsOut) > 1 ? "," : "", line);
            quoted(tagsOut, ":", end);
            if (*line && strchr("tgam", *line) && !strcmp(line + 1, "scale"))
                scale[strchr("tgam", *line) - "tgam"] = strtod(end, NULL);
        }
        else if (columns)
        {
            char *start = line;
            for (n = 0; n < columns && (v[n] = strtod(start, &end), end > start); n++)
                start = end + (*end == ',');
            if (n < columns)
            {
                if (flags & 4)
                    send(cb, line, 4);
                continue;
            }
            fprintf(imuOut, "%s{\"timestamp_ms\":%.15g", ftell(imuOut) > 1 ? "," : "", v[0] * scale[0] * 1000);
            vector(imuOut, "gyro", v + 1, scale[1]);
            vector(imuOut, "accl", v + 4, scale[2]);
            if (columns == 10)
                vector(imuOut, "magn", v + 7, scale[3]);
            else
                fputs(",\"magn\":null", imuOut);
            fputc('}', imuOut);
        }
    }
    fputc('}', tagsOut);
    fputc(']', imuOut);
    fclose(tagsOut);
    fclose(imuOut);
    if (!result && flags & 2)
        send(cb, tags, 2);
    if (!result && flags & 1)
        send(cb, imu, 1);
    free(tags);
    free(imu);
    free(text);
    return result;
}

int parsefile(const uint8_t *path, int pathLen, callback cb, uint8_t flags)
{
    char *name = strndup((const char *)path, pathLen), *data;
    FILE *file = fopen(name, "rb"), *out;
    size_t size;
    int c;
    free(name);
    if (!file)
    {
        send(cb, "cannot read file", 0);
        return -1;
    }
    out = open_memstream(&data, &size);
    while ((c = fgetc(file)) != EOF)
        fputc(c, out);
    fclose(file);
    fclose(out);
    int result = parsebuffer((const uint8_t *)data, (int)size, cb, flags);
    free(data);
    return result;
}
